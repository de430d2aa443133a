namespace WpfApp1
{
    using System;
    using System.IO;
    using SixLabors.ImageSharp;
    using SixLabors.ImageSharp.Processing;
    using SixLabors.ImageSharp.Formats.Jpeg;
    using SixLabors.ImageSharp.Formats.Png;
    using SixLabors.ImageSharp.Formats.Webp;
    using SixLabors.ImageSharp.Formats.Bmp;
    using SixLabors.ImageSharp.Formats.Tiff;
    using Image = SixLabors.ImageSharp.Image;
    using Rectangle = SixLabors.ImageSharp.Rectangle;
    using Path = System.IO.Path;

    public partial class MainWindow
    {
        /// <summary>
        /// Loads one image, rejects images wider or taller than 30000 px or narrower than 2 px, and
        /// saves its two halves in the input's own format. The halves go to new A and B paths that
        /// never overwrite existing files. Any exception here propagates to the caller, which
        /// records it for that file.
        /// </summary>
        private static void SplitImage(
            string inputPath,
            string outputFolder,
            bool leftIsA)
        {
            using (Image image = Image.Load(inputPath))
            {
                int originalWidth = image.Width;
                int height = image.Height;

                if (image.Width > 30000 || image.Height > 30000)
                {
                    throw new InvalidOperationException(
                        $"画像サイズが大きすぎます。" +
                        $"\nサイズ：{image.Width} × {image.Height}px" +
                        $"\n最大：{30000} × {30000}px");
                }

                // Integer division drops a remainder. For a width of 1001, halfWidth is 500 and
                // the right half starts at 1001 - 500 = 501, so the centre column x = 500 is in
                // neither half. For a width of 1, halfWidth is 0 and the next check throws.
                int halfWidth = originalWidth / 2;

                if (halfWidth <= 0)
                {
                    throw new InvalidOperationException("画像の幅が小さすぎます。");
                }

                string extension =
                    Path.GetExtension(inputPath).ToLowerInvariant();

                string baseName =
                    Path.GetFileNameWithoutExtension(inputPath);

                // Both paths are chosen before anything is written, so A and B are each checked
                // against the files already in the folder.
                string outputFileA =
                    GetUniqueFilePath(
                        outputFolder,
                        baseName + "A",
                        extension);

                string outputFileB =
                    GetUniqueFilePath(
                        outputFolder,
                        baseName + "B",
                        extension);

                // Clone with Crop produces new images, leaving the loaded source untouched so the
                // second crop still reads the full picture.
                using (Image left = image.Clone(ctx => ctx.Crop(new Rectangle(
                           0,
                           0,
                           halfWidth,
                           height))))
                {
                    int rightX = originalWidth - halfWidth;

                    using (Image right = image.Clone(ctx => ctx.Crop(new Rectangle(
                               rightX,
                               0,
                               halfWidth,
                               height))))
                    {
                        Image outputImageA;
                        Image outputImageB;

                        // Only the output names swap. When leftIsA is false, the right half is
                        // saved under the A name and the left half under the B name.
                        if (leftIsA)
                        {
                            outputImageA = left;
                            outputImageB = right;
                        }
                        else
                        {
                            outputImageA = right;
                            outputImageB = left;
                        }

                        // Profiles are cleared on left and right directly. outputImageA and
                        // outputImageB refer to the same two objects, so both saved files are
                        // stripped either way.
                        left.Metadata.ExifProfile = null;
                        right.Metadata.ExifProfile = null;

                        left.Metadata.IccProfile = null;
                        right.Metadata.IccProfile = null;

                        left.Metadata.XmpProfile = null;
                        right.Metadata.XmpProfile = null;

                        left.Metadata.IptcProfile = null;
                        right.Metadata.IptcProfile = null;

                        SaveImage(
                            outputImageA,
                            outputFileA,
                            extension);

                        SaveImage(
                            outputImageB,
                            outputFileB,
                            extension);
                    }
                }
            }
        }

        /// <summary>
        /// Returns folder\fileName+extension if that file is free; otherwise tries numbered
        /// suffixes. For example, if photoA.jpg exists it tries photoA_1.jpg, then photoA_2.jpg,
        /// and so on until one is free.
        /// </summary>
        private static string GetUniqueFilePath(
            string folder,
            string fileName,
            string extension)
        {
            string path =
                Path.Combine(
                    folder,
                    fileName + extension);

            if (!File.Exists(path))
            {
                return path;
            }

            int count = 1;

            while (true)
            {
                path =
                    Path.Combine(
                        folder,
                        $"{fileName}_{count}{extension}");

                if (!File.Exists(path))
                {
                    return path;
                }

                count++;
            }
        }

        /// <summary>
        /// Chooses the encoder from the input's extension, so each half keeps the input's format
        /// and extension. Encoders are created with default settings.
        /// </summary>
        private static void SaveImage(
            Image image,
            string outputPath,
            string extension)
        {
            switch (extension)
            {
                case ".jpg":
                case ".jpeg":
                    image.Save(
                        outputPath,
                        new JpegEncoder());
                    break;

                case ".png":
                    image.Save(
                        outputPath,
                        new PngEncoder());
                    break;

                case ".bmp":
                    image.Save(
                        outputPath,
                        new BmpEncoder());
                    break;

                case ".tif":
                case ".tiff":
                    image.Save(
                        outputPath,
                        new TiffEncoder());
                    break;

                case ".webp":
                    image.Save(
                        outputPath,
                        new WebpEncoder());
                    break;

                default:
                    // Reached only for an extension without a case above; the exception is
                    // reported as a failure for that file.
                    throw new NotSupportedException(
                        "未対応の画像形式です: " + extension);
            }
        }
    }
}
