/*
 * Runs SplitImage against real files in a fresh temp folder, which is created in the constructor
 * and deleted with its contents in Dispose; xUnit makes a new instance for each test, so tests
 * never share files. MakeImage writes a source image with red left and blue right, and Split calls
 * the private method by reflection. Each test then reloads or identifies the written files to
 * check size, colour, naming, format or metadata.
 */
namespace WpfApp1.Tests
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using SixLabors.ImageSharp;
    using SixLabors.ImageSharp.Metadata.Profiles.Exif;
    using SixLabors.ImageSharp.PixelFormats;
    using Xunit;
    using Path = System.IO.Path;

    public class SplitImageTests : IDisposable
    {
        private static readonly Rgba32 Red = new Rgba32(255, 0, 0);
        private static readonly Rgba32 Blue = new Rgba32(0, 0, 255);

        private readonly string folder =
            Path.Combine(
                Path.GetTempPath(),
                "WpfApp1.Tests." + Guid.NewGuid().ToString("N"));

        public SplitImageTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SplitWritesBothHalvesWithTheChosenSideAsA(bool leftIsA)
        {
            string input = MakeImage("photo.png", 5, 3);

            Split(input, leftIsA);

            using (Image<Rgba32> a = Image.Load<Rgba32>(Path.Combine(folder, "photoA.png")))
            using (Image<Rgba32> b = Image.Load<Rgba32>(Path.Combine(folder, "photoB.png")))
            {
                // Width 5 gives halfWidth 5 / 2 = 2, so each half is 2 px wide, and the centre
                // column x = 2 lands in neither half.
                Assert.Equal((2, 3), (a.Width, a.Height));
                Assert.Equal((2, 3), (b.Width, b.Height));
                // With width 5, MakeImage makes columns 0 to 1 red and 2 to 4 blue. The right half
                // starts at 5 - 2 = 3, so it is all blue and the left half is all red.
                Assert.Equal(leftIsA ? Red : Blue, a[1, 2]);
                Assert.Equal(leftIsA ? Blue : Red, b[0, 2]);
            }
        }

        [Fact]
        public void SplittingTwiceKeepsTheFirstPairAndNumbersTheSecond()
        {
            string input = MakeImage("photo.png", 5, 3);

            // The second call finds photoA.png and photoB.png already present, so it writes
            // photoA_1.png and photoB_1.png. With leftIsA false, the blue right half goes to
            // photoA_1.
            Split(input, true);
            Split(input, false);

            using (Image<Rgba32> first = Image.Load<Rgba32>(Path.Combine(folder, "photoA.png")))
            using (Image<Rgba32> second = Image.Load<Rgba32>(Path.Combine(folder, "photoA_1.png")))
            {
                Assert.Equal(Red, first[0, 0]);
                Assert.Equal(Blue, second[0, 0]);
            }

            Assert.True(File.Exists(Path.Combine(folder, "photoB.png")));
            Assert.True(File.Exists(Path.Combine(folder, "photoB_1.png")));
        }

        [Theory]
        [InlineData(".jpg")]
        [InlineData(".png")]
        [InlineData(".bmp")]
        [InlineData(".tif")]
        [InlineData(".webp")]
        public void HalvesKeepTheInputFormat(string extension)
        {
            string input = MakeImage("photo" + extension, 4, 4);

            Split(input, true);

            // Assert.Same passes only when both detections return the same format object, so an
            // output written with a different encoder fails.
            Assert.Same(Image.DetectFormat(input), Image.DetectFormat(Path.Combine(folder, "photoA" + extension)));
            Assert.Same(Image.DetectFormat(input), Image.DetectFormat(Path.Combine(folder, "photoB" + extension)));
        }

        [Theory]
        [InlineData(1, 3)]
        [InlineData(30001, 1)]
        [InlineData(2, 30001)]
        public void ImagesOutOfRangeAreRejected(int width, int height)
        {
            // Width 1 fails the halfWidth check, and the other two cases exceed the 30000 px
            // limit.
            string input = MakeImage("photo.png", width, height);

            Assert.Throws<InvalidOperationException>(() => Split(input, true));
            // Both size checks throw before output paths are chosen or anything is saved, so no A
            // file should exist.
            Assert.Empty(Directory.GetFiles(folder, "photoA*"));
        }

        [Fact]
        public void HalvesCarryNoExifProfile()
        {
            string input = Path.Combine(folder, "photo.jpg");

            using (Image<Rgba32> image = new Image<Rgba32>(4, 4, Red))
            {
                image.Metadata.ExifProfile = new ExifProfile();
                image.Metadata.ExifProfile.SetValue(ExifTag.Artist, "someone");
                image.Save(input);
            }

            Split(input, true);

            // This confirms the source really carries EXIF, so the null checks below show that the
            // split removed it.
            Assert.NotNull(Image.Identify(input).Metadata.ExifProfile);
            Assert.Null(Image.Identify(Path.Combine(folder, "photoA.jpg")).Metadata.ExifProfile);
            Assert.Null(Image.Identify(Path.Combine(folder, "photoB.jpg")).Metadata.ExifProfile);
        }

        /// <summary>
        /// Saves an image whose left columns are red and right columns blue, in the format that
        /// the file name's extension names.
        /// </summary>
        private string MakeImage(string fileName, int width, int height)
        {
            string path = Path.Combine(folder, fileName);

            using (Image<Rgba32> image = new Image<Rgba32>(width, height, Red))
            {
                // Columns from width / 2 onward are blue. For width 4, x = 2 and 3 are blue.
                for (int x = width / 2; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        image[x, y] = Blue;
                    }
                }

                image.Save(path);
            }

            return path;
        }

        /// <summary>
        /// Calls the private static MainWindow.SplitImage with the output going to the temp folder,
        /// rethrowing what it throws.
        /// </summary>
        private void Split(string input, bool leftIsA)
        {
            MethodInfo method =
                typeof(MainWindow).GetMethod(
                    "SplitImage",
                    BindingFlags.NonPublic | BindingFlags.Static);

            try
            {
                method.Invoke(null, new object[] { input, folder, leftIsA });
            }
            catch (TargetInvocationException ex)
            {
                // This unwraps the reflection wrapper so that Assert.Throws sees the original
                // exception type, with its stack trace kept.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
