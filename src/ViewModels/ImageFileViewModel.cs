/*
 * One entry in the image list: setting its path or display name notifies bound views, while the
 * rectangle list is changed in place without notification and a link to the main view model is
 * kept.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using Rect = OpenCvSharp.Rect;

namespace WatermarkRemover.ViewModels
{
    public class ImageFileViewModel : ViewModelBase
    {
        private string thisFilePath;
        private string imageFileName;

        /// <summary>
        /// 图片的完整路径
        /// </summary>
        public string ThisFilePath
        {
            get
            {
                return thisFilePath;
            }
            set
            {
                thisFilePath = value;
                // The lambda form gives MvvmLight the property name checked at compile time, so a
                // rename cannot silently break bindings.
                RaisePropertyChanged(() => ThisFilePath);
            }
        }

        /// <summary>
        /// 列表中显示的文件名
        /// </summary>
        public string ImageFileName
        {
            get
            {
                return imageFileName;
            }
            set
            {
                imageFileName = value;
                RaisePropertyChanged(() => ImageFileName);
            }
        }

        /// <summary>
        /// A plain auto-property, so assigning it raises no change notification.
        /// </summary>
        public MainWindowViewModel ThisMainWindowViewModel { get; set; }

        /// <summary>
        /// 标记的矩形，单位为原图像素
        /// </summary>
        public List<Rect> Rectangles { get; } = new List<Rect>();
    }
}
