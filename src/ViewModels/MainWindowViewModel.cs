/*
 * Lets the user load an image, mark regions on a WPF canvas with half-transparent red rectangles,
 * and have OpenCV inpaint those regions into a new image file. Images arrive through an open-file
 * dialog or a drop on the canvas and are wrapped as ImageFileViewModel items. Selecting one paints
 * it as the canvas background and rebuilds overlays from its stored Rectangles, which are kept in
 * image pixel coordinates while the overlays live in zoomed canvas coordinates. Mouse handlers
 * draw overlays and convert them back to pixels; zoom rescales canvas and overlays together.
 * Transform starts a fake progress timer and a worker thread that runs DoTransform, writes a
 * GUID-named copy and opens it. Load has to run first, because every canvas operation goes through
 * ThisCanvas, which it assigns.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using OpenCvSharp;
using Size = OpenCvSharp.Size;
using Rect = OpenCvSharp.Rect;
using WatermarkRemover.Classes;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace WatermarkRemover.ViewModels
{
    /// <summary>
    /// Bindable state for the main window; the window passed to the constructor supplies both the
    /// drawing canvas and the progress bar pb1.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        ImageFileViewModel selectedImageItem = null;

        private Visibility editBtnVisibility = Visibility.Collapsed;
        private Visibility dropVisibility;
        /// <summary>
        /// Zoom factor shown to the user; it moves by 0.1 per step while the canvas itself is
        /// multiplied or divided by 1.1, so the label is additive but the real size compounds.
        /// </summary>
        private double scale = 1;

        private string scaling = "100%";
        private string targetDir;
        /// <summary>
        /// Starts true, matching the empty TargetDir that makes DoTransform save beside the source
        /// file.
        /// </summary>
        private bool sourceDirIsChecked = true;

        private Visibility customDirVisibility = Visibility.Collapsed;

        /// <summary>
        /// 是否进度条显示
        /// </summary>
        private Visibility loadingVisibility = Visibility.Collapsed;

        /// <summary>
        /// Each RelayCommand has no CanExecute, so every command is always enabled and each handler
        /// does its own guarding.
        /// </summary>
        public MainWindowViewModel(MainWindow thisWindow)
        {
            this.ThisWindow = thisWindow;
            this.ImageFileList = new ObservableCollection<ImageFileViewModel>();
            LoadedCommand = new RelayCommand(Load);
            TargetImageChangedCommand = new RelayCommand(TargetImageChanged);
            AddImageCommand = new RelayCommand(AddImage);
            ClearCommand = new RelayCommand(Clear);
            MagnifyCommand = new RelayCommand(DoMagnify);
            ReduceCommand = new RelayCommand(DoReduce);
            GoBackCommand = new RelayCommand(GoBack);
            TransformCommand = new RelayCommand(Transform);
            SourceDirCheckedCommand = new RelayCommand(SourceDirChecked);
            CustomDirCheckedCommand = new RelayCommand(CustomDirChecked);
            CustomDirSelectedCommand = new RelayCommand(SelectedCustomDir);
        }

        public ObservableCollection<ImageFileViewModel> ImageFileList { get; set; }

        public ImageFileViewModel SelectedImageItem
        {
            get
            {
                return selectedImageItem;
            }
            set
            {
                selectedImageItem = value;
                RaisePropertyChanged(() => SelectedImageItem);
            }
        }

        public Visibility EditBtnVisibility
        {
            get
            {
                return editBtnVisibility;
            }
            set
            {
                editBtnVisibility = value;
                RaisePropertyChanged(() => EditBtnVisibility);
            }
        }

        public Visibility DropVisibility
        {
            get
            {
                return dropVisibility;
            }
            set
            {
                dropVisibility = value;
                RaisePropertyChanged(() => DropVisibility);
            }
        }

        public string Scaling
        {
            get
            {
                return scaling;
            }
            set
            {
                scaling = value;
                RaisePropertyChanged(() => Scaling);
            }
        }

        public string TargetDir
        {
            get
            {
                return targetDir;
            }
            set
            {
                targetDir = value;
                RaisePropertyChanged(() => TargetDir);
            }
        }

        /// <summary>
        /// 是否源文件的存放目录
        /// </summary>
        public bool SourceDirIsChecked
        {
            get
            {
                return sourceDirIsChecked;
            }
            set
            {
                sourceDirIsChecked = value;
                RaisePropertyChanged(() => SourceDirIsChecked);
            }
        }

        /// <summary>
        /// 自定义目录选择按钮是否显示
        /// </summary>
        public Visibility CustomDirVisibility
        {
            get
            {
                return customDirVisibility;
            }
            set
            {
                customDirVisibility = value;
                RaisePropertyChanged(() => CustomDirVisibility);
            }
        }

        /// <summary>
        /// 是否显示进度条
        /// </summary>
        public Visibility LoadingVisibility
        {
            get
            {
                return loadingVisibility;
            }
            set
            {
                loadingVisibility = value;
                RaisePropertyChanged(() => LoadingVisibility);
            }
        }

        public RelayCommand LoadedCommand { get; private set; }

        public RelayCommand TargetImageChangedCommand { get; private set; }

        public RelayCommand AddImageCommand { get; private set; }

        public RelayCommand ClearCommand { get; private set; }

        public RelayCommand MagnifyCommand { get; private set; }

        public RelayCommand ReduceCommand { get; private set; }

        public RelayCommand GoBackCommand { get; private set; }

        public RelayCommand TransformCommand { get; private set; }

        public RelayCommand SourceDirCheckedCommand { get; private set; }

        public RelayCommand CustomDirCheckedCommand { get; private set; }

        public RelayCommand CustomDirSelectedCommand { get; private set; }

        /// <summary>
        /// ThisCanvas stays null until Load runs.
        /// </summary>
        public MainWindow ThisWindow { get; set; }

        public Canvas ThisCanvas { get; set; }

        /// <summary>
        /// Non-null only while a transform is running; Transform treats it as a busy flag and
        /// DoTransform clears it when done.
        /// </summary>
        private DispatcherTimer timer { get; set; }

        /// <summary>
        /// Takes the canvas from the window and enables dropping image files onto it.
        /// </summary>
        public void Load()
        {
            this.ThisCanvas = this.ThisWindow.canvas;

            this.ThisCanvas.AllowDrop = true;
            this.ThisCanvas.Drop += ThisCanvas_Drop;
        }

        /// <summary>
        /// Shows the selected image at its native pixel size and rebuilds its overlays; the edit
        /// buttons become visible before the null check, so they appear even when nothing usable is
        /// selected.
        /// </summary>
        public void TargetImageChanged()
        {
            try
            {
                EditBtnVisibility = Visibility.Visible;

                if (SelectedImageItem == null || !File.Exists(SelectedImageItem.ThisFilePath))
                {
                    return;
                }
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(SelectedImageItem.ThisFilePath);
                bi.EndInit();

                ThisCanvas.Height = bi.PixelHeight;
                ThisCanvas.Width = bi.PixelWidth;
                ThisCanvas.Background = new ImageBrush { ImageSource = bi };
                ThisCanvas.Cursor = Cursors.Cross;

                // Handlers are removed before being added so that selecting images repeatedly
                // never attaches them twice, which would create duplicate rectangles per drag.
                ThisCanvas.MouseLeftButtonDown -= canvas_LeftMouseDown;
                ThisCanvas.MouseMove -= canvas_MouseMove;
                ThisCanvas.MouseLeftButtonUp -= canvas_LeftMouseUp;
                ThisCanvas.MouseLeave -= canvas_MouseLeave;
                ThisCanvas.MouseLeftButtonDown += canvas_LeftMouseDown;
                ThisCanvas.MouseMove += canvas_MouseMove;
                ThisCanvas.MouseLeftButtonUp += canvas_LeftMouseUp;
                ThisCanvas.MouseLeave += canvas_MouseLeave;
                // The canvas was just reset to pixel size, so the zoom goes back to 100% to stay
                // consistent with it.
                scale = 1;
                Scaling = $"{scale * 100}%";

                // Stored rectangles are in image pixels, which equal canvas units at scale 1, so
                // they can be placed directly without conversion.
                ThisCanvas.Children.Clear();
                foreach (Rect r in SelectedImageItem.Rectangles)
                {
                    // The ARGB string gives an alpha of 0x80, about half opacity, so the image
                    // stays visible under the mark.
                    Rectangle rect = new Rectangle
                    {
                        Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80DC143C"))
                    };
                    rect.Width = r.Width;
                    rect.Height = r.Height;
                    ThisCanvas.Children.Add(rect);
                    Canvas.SetLeft(rect, r.X);
                    Canvas.SetTop(rect, r.Y);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable image file, is reported in a message box
                // instead of propagating.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Single-file picker; cancelling leaves everything unchanged, otherwise the drop hint is
        /// hidden and the file is added and selected.
        /// </summary>
        private void AddImage()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "选择数据源文件",
                Filter = "图像文件(*.bmp, *.jpg, *.png)|*.bmp;*.jpg;*.png",
                FilterIndex = 1,
                Multiselect = false,
                RestoreDirectory = true
            };

            if (openFileDialog.ShowDialog() == false)
            {
                return;
            }

            DropVisibility = Visibility.Collapsed;
            DoAddImage(openFileDialog.FileName);
        }


        /// <summary>
        /// 清空
        /// </summary>
        public void Clear()
        {
            DropVisibility = Visibility.Visible;

            ImageFileList.Clear();

            ThisCanvas.AllowDrop = true;
            ThisCanvas.Height = 200;
            ThisCanvas.Width = 200;
            ThisCanvas.MouseLeftButtonDown -= canvas_LeftMouseDown;
            ThisCanvas.MouseMove -= canvas_MouseMove;
            ThisCanvas.MouseLeftButtonUp -= canvas_LeftMouseUp;
            ThisCanvas.MouseLeave -= canvas_MouseLeave;
            ThisCanvas.Background = Brushes.Transparent;
            ThisCanvas.Cursor = Cursors.Arrow;
            ThisCanvas.Children.Clear();

            EditBtnVisibility = Visibility.Collapsed;

        }

        /// <summary>
        /// 放大
        /// </summary>
        private void DoMagnify()
        {
            if (SelectedImageItem == null || !File.Exists(SelectedImageItem.ThisFilePath))
            {
                return;
            }

            // 允许放大到200%
            if (scale > 2)
            {
                return;
            }

            scale += 0.1;
            ThisCanvas.Height = ThisCanvas.Height * 1.1;
            ThisCanvas.Width = ThisCanvas.Width * 1.1;

            // 进行元素调整
            foreach (UIElement child in ThisCanvas.Children)
            {
                if (child is Rectangle)
                {
                    Rectangle rect = child as Rectangle;
                    Canvas.SetLeft(rect, Canvas.GetLeft(rect) * 1.1);
                    Canvas.SetTop(rect, Canvas.GetTop(rect) * 1.1);
                    rect.Height = rect.Height * 1.1;
                    rect.Width = rect.Width * 1.1;
                }
            }

            Scaling = $"{scale * 100}%";
        }


        /// <summary>
        /// 缩小
        /// </summary>
        private void DoReduce()
        {
            if (SelectedImageItem == null || !File.Exists(SelectedImageItem.ThisFilePath))
            {
                return;
            }
            if (scale < 0.2)
            {
                return;
            }

            scale -= 0.1;
            ThisCanvas.Height = ThisCanvas.Height / 1.1;
            ThisCanvas.Width = ThisCanvas.Width / 1.1;

            // 进行元素调整
            foreach (UIElement child in ThisCanvas.Children)
            {
                if (child is Rectangle)
                {
                    Rectangle rect = child as Rectangle;
                    Canvas.SetLeft(rect, Canvas.GetLeft(rect) / 1.1);
                    Canvas.SetTop(rect, Canvas.GetTop(rect) / 1.1);
                    rect.Height = rect.Height / 1.1;
                    rect.Width = rect.Width / 1.1;
                }
            }

            Scaling = $"{scale * 100}%";
        }

        /// <summary>
        /// 后退
        /// </summary>
        private void GoBack()
        {
            if (SelectedImageItem == null || !File.Exists(SelectedImageItem.ThisFilePath))
            {
                return;
            }

            if (ThisCanvas.Children.Count > 0)
            {
                ThisCanvas.Children.RemoveAt(ThisCanvas.Children.Count - 1);
            }
            if (SelectedImageItem.Rectangles.Count > 0)
            {
                SelectedImageItem.Rectangles.RemoveAt(SelectedImageItem.Rectangles.Count - 1);
            }
        }

        /// <summary>
        /// Refuses to start without a selected existing file, without any rectangle, or while an
        /// earlier run still holds the timer.
        /// </summary>
        private void Transform()
        {
            try
            {
                if (SelectedImageItem == null || !File.Exists(SelectedImageItem.ThisFilePath) || SelectedImageItem.Rectangles.Count == 0 || this.timer != null)
                {
                    return;
                }

                LoadingVisibility = Visibility.Visible;
                ThisWindow.pb1.Value = 0;
                //  创建定时器
                this.timer = new DispatcherTimer();
                //  设置定时器间隔
                this.timer.Tick += delegate (object s, EventArgs e)
                {
                    ThisWindow.pb1.Value = ThisWindow.pb1.Value > ThisWindow.pb1.Maximum - 10 ? ThisWindow.pb1.Value : ThisWindow.pb1.Value + 1;
                };
                this.timer.Interval = new TimeSpan(0, 0, 0, 0, 50);
                //  打开定时器
                this.timer.Start();

                // A foreground thread, so the process stays alive until the image has been written
                // even if the window closes.
                Thread t = new Thread(new ThreadStart(() =>
                {
                    DoTransform();
                }))
                {
                    IsBackground = false
                };
                t.Start();
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        /// <summary>
        /// Runs on the worker thread and applies each rectangle in order, inpainting the same src
        /// in place, so later rectangles see the result of earlier ones.
        /// </summary>
        private void DoTransform()
        {
            try
            {
                Mat src = new Mat(SelectedImageItem.ThisFilePath);

                foreach (Rect r in SelectedImageItem.Rectangles)
                {
                    Mat src1 = new Mat();
                    // 转为灰度图
                    Cv2.CvtColor(src, src1, ColorConversionCodes.BGRA2GRAY);

                    // A sub-matrix sharing data with src1; a rectangle reaching past the image
                    // edge makes this throw, and the catch below reports it.
                    Mat mask = new Mat(src1, r);

                    // 遮罩
                    Cv2.Threshold(mask, mask, 0, 255, ThresholdTypes.Otsu);
                    Cv2.MorphologyEx(mask, mask, MorphTypes.Dilate, Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(9, 9)));

                    // Inpaint needs a mask the size of the whole image, so the region mask is
                    // copied into an otherwise black full-size matrix at the rectangle's position.
                    Mat zero = new Mat(src.Height, src.Width, src1.Type(), Scalar.All(0));
                    Mat roi = zero[r.Y, r.Y + r.Height, r.X, r.X + r.Width];
                    Mat dst = new Mat();
                    Cv2.Add(mask, roi, dst);
                    zero[r.Y, r.Y + r.Height, r.X, r.X + r.Width] = dst;

                    // Navier-Stokes inpainting with radius 30 fills only the nonzero mask pixels,
                    // writing back into src.
                    Cv2.Inpaint(src, zero, src, 30, InpaintTypes.NS);
                    dst.Dispose();
                    roi.Dispose();
                    zero.Dispose();
                    mask.Dispose();
                    src1.Dispose();
                }

                // An empty TargetDir means the source file's directory; the GUID name keeps the
                // original extension, so SaveImage writes the same format and the source is never
                // overwritten.
                string path = string.IsNullOrEmpty(TargetDir) ? new FileInfo(SelectedImageItem.ThisFilePath).DirectoryName : TargetDir;
                path = System.IO.Path.Combine(path, Guid.NewGuid().ToString() + System.IO.Path.GetExtension(SelectedImageItem.ThisFilePath));
                src.SaveImage(path);
                src.Dispose();

                // The progress bar belongs to the UI thread, so the jump to the maximum goes
                // through the window's dispatcher.
                ThisWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ThisWindow.pb1.Value = ThisWindow.pb1.Maximum;
                }));
                // Hands the saved file to the shell so it opens in its default viewer.
                Process.Start(path);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
            finally
            {
                // Runs on both success and failure; clearing the timer is what lets Transform
                // start again.
                LoadingVisibility = Visibility.Collapsed;
                if (timer != null)
                {
                    this.timer.Stop();
                    this.timer = null;
                }
            }
        }

        /// <summary>
        /// An empty TargetDir makes DoTransform fall back to the source file's directory.
        /// </summary>
        private void SourceDirChecked()
        {
            CustomDirVisibility = Visibility.Collapsed;
            TargetDir = "";
        }

        /// <summary>
        /// Pre-fills the custom directory with the selected image's folder, or the desktop when no
        /// existing file is selected.
        /// </summary>
        private void CustomDirChecked()
        {
            CustomDirVisibility = Visibility.Visible;
            if (SelectedImageItem != null && File.Exists(SelectedImageItem.ThisFilePath))
            {
                TargetDir = new FileInfo(SelectedImageItem.ThisFilePath).DirectoryName;
            }
            else
            {
                TargetDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }

        /// <summary>
        /// Cancelling the folder dialog leaves TargetDir as it was.
        /// </summary>
        private void SelectedCustomDir()
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = "请选择文件路径"
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TargetDir = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// The new item is always selected, which raises the SelectedImageItem change notification;
        /// the canvas is not touched here.
        /// </summary>
        private void DoAddImage(string fileImagePath)
        {
            ImageFileViewModel item = new ImageFileViewModel
            {
                ThisFilePath = fileImagePath,
                ImageFileName = Path.GetFileName(fileImagePath),
                ThisMainWindowViewModel = this
            };
            ImageFileList.Add(item);
            SelectedImageItem = item;
        }


        #region Canvas事件

        /// <summary>
        /// Only files that pass Utils.IsRealImage are added; each valid file is selected in turn,
        /// so the last one ends up selected, and the first valid one turns further drops off.
        /// </summary>
        private void ThisCanvas_Drop(object sender, DragEventArgs e)
        {
            try
            {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null)
                {
                    foreach (string fileImagePath in files)
                    {
                        if (Utils.IsRealImage(fileImagePath))
                        {
                            DoAddImage(fileImagePath);
                            ThisCanvas.AllowDrop = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // do nothing;
            }
        }

        /// <summary>
        /// Drawing state: location is the press point, rect is the overlay being dragged, and begin
        /// records that the press happened on the canvas.
        /// </summary>
        private Point location;
        private Rectangle rect;
        private bool begin = false;

        /// <summary>
        /// The overlay is not created here but on the first movement, so a click without a drag
        /// adds nothing.
        /// </summary>
        private void canvas_LeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            location = e.GetPosition(ThisCanvas);
            rect = null;
            begin = true;
        }

        /// <summary>
        /// Leaving the canvas mid-drag commits the rectangle the same way a button release does,
        /// then ends the drag.
        /// </summary>
        private void canvas_MouseLeave(object sender, MouseEventArgs e)
        {
            if (SelectedImageItem != null && File.Exists(SelectedImageItem.ThisFilePath) && rect != null)
            {
                BitmapImage bi = new BitmapImage(new Uri(SelectedImageItem.ThisFilePath));

                // The expression reduces to canvas width over image width, the current display
                // ratio. For a 1000 px wide image shown at 1100 after one magnify, s is 1.1, so an
                // overlay at left 220 and width 110 is stored as X 200 and width 100, with the int
                // casts truncating fractions.
                double s = 1 - ((bi.PixelWidth - ThisCanvas.Width) / bi.PixelWidth);

                Rect r = new Rect((int)(Canvas.GetLeft(rect) / s), (int)(Canvas.GetTop(rect) / s), (int)(rect.Width / s), (int)(rect.Height / s));
                SelectedImageItem.Rectangles.Add(r);
            }
            rect = null;
            begin = false;
        }

        /// <summary>
        /// Converts the finished overlay from canvas units back to image pixels and stores it on
        /// the selected item.
        /// </summary>
        private void canvas_LeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (SelectedImageItem != null && File.Exists(SelectedImageItem.ThisFilePath) && rect != null)
            {
                BitmapImage bi = new BitmapImage(new Uri(SelectedImageItem.ThisFilePath));

                double s = 1 - ((bi.PixelWidth - ThisCanvas.Width) / bi.PixelWidth);

                Rect r = new Rect((int)(Canvas.GetLeft(rect) / s), (int)(Canvas.GetTop(rect) / s), (int)(rect.Width / s), (int)(rect.Height / s));
                SelectedImageItem.Rectangles.Add(r);
            }
            rect = null;
            begin = false;
        }

        /// <summary>
        /// Grows the overlay while the left button is held; width and height use absolute
        /// differences and the corner uses the minima, so dragging in any direction works. Anchor
        /// (50,80) and pointer (20,100) give left 20, top 80, width 30, height 20.
        /// </summary>
        private void canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && begin)
            {
                Point p = e.GetPosition(ThisCanvas);
                if (p != location && rect == null)
                {
                    rect = new Rectangle
                    {
                        Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80DC143C"))
                    };
                    ThisCanvas.Children.Add(rect);
                }
                if (rect == null)
                {
                    return;
                }

                rect.Width = Math.Abs(p.X - location.X);
                rect.Height = Math.Abs(p.Y - location.Y);

                Canvas.SetLeft(rect, Math.Min(p.X, location.X));
                Canvas.SetTop(rect, Math.Min(p.Y, location.Y));
            }
        }
        #endregion
    }
}
