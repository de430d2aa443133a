/*
 * Runs a desktop window where image files dropped onto a list are each cut into a left and a right
 * half and saved to a chosen folder. Main creates App, whose start-up URI opens MainWindow.
 * Dropped paths are filtered by existence and extension and kept as full path strings in
 * ImageList. The split handler copies that list and works through it on a background task, at most
 * two files at a time, with each file going through SplitImage, GetUniqueFilePath and SaveImage.
 * Progress is sent back to the UI thread, failures are collected per file and listed at the end,
 * and the output folder is kept in a settings file between runs.
 */
namespace WpfApp1
{
    public class App : System.Windows.Application
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        public void InitializeComponent()
        {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }

        /// <summary>
        /// STAThread is required because WPF windows and the Windows Forms FolderBrowserDialog both
        /// need a single-threaded apartment on the UI thread.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        public static void Main()
        {
            App app = new App();
            // InitializeComponent must run before Run, because it sets the StartupUri that makes
            // Run open MainWindow.
            app.InitializeComponent();
            app.Run();
        }
    }
}

namespace WpfApp1
{
    using System;
    using System.IO;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime;
    using System.Runtime.CompilerServices;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Markup;
    using WinFormsMessageBox = System.Windows.Forms.MessageBox;
    using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
    using DialogResult = System.Windows.Forms.DialogResult;
    using SixLabors.ImageSharp;
    using SixLabors.ImageSharp.Processing;
    using SixLabors.ImageSharp.Formats.Jpeg;
    using SixLabors.ImageSharp.Formats.Png;
    using SixLabors.ImageSharp.Formats.Webp;
    using SixLabors.ImageSharp.Formats.Bmp;
    using SixLabors.ImageSharp.Formats.Tiff;
    using System.Globalization;
    using System.Linq;
    using Image = SixLabors.ImageSharp.Image;
    using Rectangle = SixLabors.ImageSharp.Rectangle;
    using Path = System.IO.Path;
    using Binding = System.Windows.Data.Binding;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Compared against lower-cased extensions in DropArea_Drop, so ".JPG" is accepted as
        /// ".jpg". Every entry has a matching case in SaveImage.
        /// </summary>
        private readonly string[] supportedExtensions =
        {
            ".jpg",
            ".jpeg",
            ".png",
            ".bmp",
            ".tif",
            ".tiff",
            ".webp"
        };

        public MainWindow()
        {
            // Must come first, since ImageList and OutputFolderTextBox are only created by it.
            InitializeComponent();

            ImageList.ItemTemplate = CreateFileNameTemplate();

            LoadOutputFolder();
        }


        /// <summary>
        /// Writes the folder path as plain text to settings.txt under LocalApplicationData\WpfApp1.
        /// Any I/O failure is swallowed, so the folder is then simply not remembered.
        /// </summary>
        private void SaveOutputFolder(string folder)
        {
            try
            {
                string folderPath =
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                        "WpfApp1");

                // CreateDirectory does nothing if the folder already exists, so this is safe to
                // call on every save.
                Directory.CreateDirectory(folderPath);

                File.WriteAllText(
                    Path.Combine(folderPath, "settings.txt"),
                    folder);
            }
            catch { }
        }


        /// <summary>
        /// Restores the last folder from the file written by SaveOutputFolder. If the file is
        /// missing, blank or names a folder that no longer exists, the text box is left empty and
        /// the user must browse again.
        /// </summary>
        private void LoadOutputFolder()
        {
            try
            {
                string filePath =
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                        "WpfApp1",
                        "settings.txt");

                if (File.Exists(filePath))
                {
                    string folder = File.ReadAllText(filePath);

                    if (!string.IsNullOrWhiteSpace(folder) &&
                        Directory.Exists(folder))
                    {
                        OutputFolderTextBox.Text = folder;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the list's item template in code: one TextBlock per path that shows only the file
        /// name, while the item itself stays the full path used by splitting, removal and
        /// double-click.
        /// </summary>
        private DataTemplate CreateFileNameTemplate()
        {
            DataTemplate template = new DataTemplate();

            FrameworkElementFactory textBlockFactory =
                new FrameworkElementFactory(typeof(TextBlock));

            // A Binding with no Path binds to the list item itself, here the full path string,
            // which FileNameConverter reduces to the file name.
            textBlockFactory.SetBinding(
                TextBlock.TextProperty,
                new Binding
                {
                    Converter = new FileNameConverter()
                });

            textBlockFactory.SetValue(
                TextBlock.FontSizeProperty,
                14.0);

            textBlockFactory.SetValue(
                TextBlock.PaddingProperty,
                new Thickness(2));

            template.VisualTree = textBlockFactory;

            return template;
        }

        /// <summary>
        /// Handled is set so that the effect chosen here is the one shown. Only file drops get the
        /// copy cursor; anything else shows as not allowed.
        /// </summary>
        private void DropArea_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }

            e.Handled = true;
        }

        private void DropArea_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                return;
            }

            string[] files =
                (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

            foreach (string file in files)
            {
                // File.Exists is false for directories, so dropped folders are skipped rather than
                // expanded.
                if (!File.Exists(file))
                {
                    continue;
                }

                string extension = Path.GetExtension(file).ToLowerInvariant();

                if (!supportedExtensions.Contains(extension))
                {
                    continue;
                }

                // Contains compares the path strings, so dropping the same file again does not add
                // a second entry.
                if (ImageList.Items.Contains(file))
                {
                    continue;
                }

                ImageList.Items.Add(file);
            }

            UpdateCount();
        }

        private void BrowseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "画像の保存先フォルダーを選択してください";

                // SelectedPath is both shown and persisted only when the user confirms with OK.
                // The text box is read-only, so this and LoadOutputFolder are the only ways it is
                // set.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    OutputFolderTextBox.Text = dialog.SelectedPath;
                    SaveOutputFolder(dialog.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Validates input, then splits every listed file off the UI thread. One failing file does
        /// not stop the others: each error is recorded with its path and reported at the end.
        /// Buttons are disabled for the whole run and re-enabled in finally, even if something
        /// throws.
        /// </summary>
        private async void SplitButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ImageList.Items.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "画像を追加してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // IsChecked is nullable; null counts as false, so the left half would then become B.
            bool leftIsA = LeftA_RadioButton.IsChecked ?? false;
            string outputFolder = OutputFolderTextBox.Text;

            if (string.IsNullOrWhiteSpace(outputFolder) || !Directory.Exists(outputFolder))
            {
                System.Windows.MessageBox.Show(
                    "保存先フォルダーを選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // The list and the option values are copied into locals here because the worker
            // threads must not touch WPF controls.
            string[] files = ImageList.Items.Cast<string>().ToArray();

            int totalFiles = files.Length;
            int processedFiles = 0;
            int successFiles = 0;

            // A concurrent collection is needed because both parallel workers may add failures at
            // the same time.
            ConcurrentBag<(string FilePath, string ErrorMessage)> failedFiles =
                new ConcurrentBag<(string FilePath, string ErrorMessage)>();

            SplitButton.IsEnabled = false;
            BrowseButton.IsEnabled = false;
            RemoveButton.IsEnabled = false;
            ClearButton.IsEnabled = false;

            StatusText.Text = "画像を処理しています... しばらくお待ちください";
            ProgressText.Text = $"処理中：0 / {totalFiles}枚";
            ProgressBar.Value = 0;

            try
            {
                // Task.Run keeps the window responsive. After the await the code is back on the UI
                // thread, so the controls below can be set directly.
                await Task.Run(() =>
                {
                    // MaxDegreeOfParallelism = 2 means at most two images, each with its two
                    // cropped clones, are held in memory at once.
                    Parallel.For(
                        0,
                        files.Length,
                        new ParallelOptions
                        {
                            MaxDegreeOfParallelism = 2
                        },
                        delegate (int i)
                        {
                            string file = files[i];

                            try
                            {
                                SplitImage(file, outputFolder, leftIsA);

                                // Interlocked is needed because both workers update the same
                                // counters.
                                Interlocked.Increment(ref successFiles);
                            }
                            catch (Exception ex)
                            {
                                failedFiles.Add((
                                    file,
                                    ex.Message
                                ));
                            }
                            finally
                            {
                                // The incremented value is captured in a local so that each queued
                                // UI update shows its own count. For example, with 8 files the
                                // third completion shows 3 / 8 and 37.5 percent.
                                int completed = Interlocked.Increment(ref processedFiles);

                                // BeginInvoke queues the update onto the UI thread without making
                                // the worker wait for it.
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    ProgressText.Text =
                                        $"処理中：{completed} / {totalFiles}枚";

                                    ProgressBar.Value =
                                        (double)completed / totalFiles * 100.0;
                                }));
                            }
                        });
                });

                // Set explicitly to 100 because the queued progress updates may not all have run
                // yet.
                ProgressBar.Value = 100;

                if (failedFiles.Count == 0)
                {
                    StatusText.Text = "処理が完了しました。";
                    ProgressText.Text = $"{successFiles} / {totalFiles}枚 完了";

                    System.Windows.MessageBox.Show(
                        $"{successFiles}枚の画像の分割が完了しました。",
                        "完了",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    int failCount = failedFiles.Count;

                    StatusText.Text = "処理が完了しました。一部の画像でエラーが発生しました。";
                    ProgressText.Text =
                        $"成功：{successFiles}枚 / " +
                        $"失敗：{failCount}枚 / " +
                        $"合計：{totalFiles}枚";

                    // ConcurrentBag has no fixed order, so failures are sorted by file name to
                    // give a stable, readable list.
                    string failedList = string.Join(
                        Environment.NewLine + Environment.NewLine,
                        failedFiles
                            .OrderBy(x => Path.GetFileName(x.FilePath))
                            .Select(x =>
                                $"ファイル：{Path.GetFileName(x.FilePath)}\n" +
                                $"エラー：{x.ErrorMessage}"
                            )
                    );

                    System.Windows.MessageBox.Show(
                        "以下の画像を処理できませんでした。\n\n" +
                        failedList +
                        "\n\n" +
                        $"成功：{successFiles}枚\n" +
                        $"失敗：{failCount}枚\n" +
                        $"合計：{totalFiles}枚",
                        "一部の画像でエラー",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                // The list is cleared after every run that reaches this point, including runs
                // where some files failed.
                ImageList.Items.Clear();
                UpdateCount();
            }
            catch (Exception ex)
            {
                StatusText.Text = "処理に失敗しました。";
                ProgressText.Text = $"処理失敗：{processedFiles} / {totalFiles}枚";

                System.Windows.MessageBox.Show(
                    "画像の処理中に予期しないエラーが発生しました。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SplitButton.IsEnabled = true;
                BrowseButton.IsEnabled = true;
                RemoveButton.IsEnabled = true;
                ClearButton.IsEnabled = true;
            }
        }

        private void RemoveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ImageList.SelectedItems.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "削除する画像を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }
            // SelectedItems is copied to a list first, because removing items changes the
            // selection while it is being enumerated.
            foreach (object item in ImageList.SelectedItems.Cast<object>().ToList())
            {
                ImageList.Items.Remove(item);
            }

            UpdateCount();
        }

        private void ClearButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ImageList.Items.Count == 0)
            {
                return;
            }

            ImageList.Items.Clear();

            UpdateCount();

            // Resets the status and progress display to the window's initial state.
            StatusText.Text = "";
            ProgressText.Text = "処理待ち：0 / 0枚";

            ProgressBar.Value = 0;
        }

        /// <summary>
        /// Opens the double-clicked file with the application Windows associates with it.
        /// UseShellExecute is required to open a document rather than run an executable.
        /// </summary>
        private void ImageList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ImageList.SelectedItem == null)
            {
                return;
            }

            string filePath =
                ImageList.SelectedItem.ToString();

            // Files deleted or moved since being dropped are silently ignored.
            if (!File.Exists(filePath))
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "画像を開けませんでした。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Called after every change to ImageList.Items so the shown count stays in step with the
        /// list.
        /// </summary>
        private void UpdateCount()
        {
            CountText.Text = $"読み込んだ画像：{ImageList.Items.Count}枚";
        }
    }

    /// <summary>
    /// Display-only converter for the list template. It turns a full path into its file name and
    /// returns an empty string for null.
    /// </summary>
    public class FileNameConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            if (value == null)
            {
                return "";
            }

            return Path.GetFileName(value.ToString());
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // The binding is only read for display, so converting back is never needed.
            throw new NotSupportedException();
        }
    }
}
