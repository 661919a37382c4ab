/*
 * Tests IsRealImage with small encoded images written under names matching their format, and with
 * text, empty, folder and missing paths that must all be rejected. xUnit creates a new instance
 * for each test case, so each case gets its own temp folder, and Dispose deletes that folder
 * afterwards.
 */
using System;
using System.IO;
using WatermarkRemover.Classes;
using Xunit;

namespace WatermarkRemover.Tests
{
    public class UtilsTests : IDisposable
    {
        // 2x2 images encoded by OpenCV, the library the app reads them with.
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAFklEQVQIHWOUO8HFwMDAKHeCi4GBAQAQOwHj0P0d7wAAAABJRU5ErkJggg==";
        private const string Jpg = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAIBAQEBAQIBAQECAgICAgQDAgICAgUEBAMEBgUGBgYFBgYGBwkIBgcJBwYGCAsICQoKCgoKBggLDAsKDAkKCgr/2wBDAQICAgICAgUDAwUKBwYHCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgr/wAARCAACAAIDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwAooor/AD3P85z/2Q==";
        private const string Bmp = "Qk1GAAAAAAAAADYAAAAoAAAAAgAAAAIAAAABABgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACsgeCsgeAAAKyB4KyB4AAA==";

        /// <summary>
        /// A GUID name keeps concurrent or repeated runs from sharing files.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            // Recursive delete also removes the files the test wrote inside the folder.
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData("a.png", Png)]
        [InlineData("a.jpg", Jpg)]
        [InlineData("a.bmp", Bmp)]
        public void ImagesAreRealWhateverTheirName(string name, string base64)
        {
            string path = Path.Combine(dir, name);
            // Writing the decoded bytes means the check sees exactly the encoded image file.
            File.WriteAllBytes(path, Convert.FromBase64String(base64));
            Assert.True(Utils.IsRealImage(path));
        }

        [Fact]
        public void OtherContentEmptyFilesFoldersAndMissingPathsAreNot()
        {
            // A .png name on text content shows that the extension is ignored.
            string text = Path.Combine(dir, "text.png");
            File.WriteAllText(text, "not an image");
            string empty = Path.Combine(dir, "empty.jpg");
            // With zero bytes read, every signature's length check fails.
            File.WriteAllBytes(empty, new byte[0]);

            Assert.False(Utils.IsRealImage(text));
            Assert.False(Utils.IsRealImage(empty));
            // The folder exists, but File.Exists is false for a directory, so the method rejects
            // it before trying to open it.
            Assert.False(Utils.IsRealImage(dir));
            Assert.False(Utils.IsRealImage(Path.Combine(dir, "missing.png")));
        }
    }
}
