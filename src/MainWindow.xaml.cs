/*
 * Runs an image-cropping window. It keeps a list of image files and shows one in a preview, where
 * a subject box is either drawn with the mouse or produced by an ONNX-based detector. That box,
 * together with the padding, ratio and output-size settings, becomes a crop plan that can be saved
 * for the selected image or applied to every listed image in a batch. The fields _originalImage,
 * _subjectBox and _currentPlan form a chain: each change to an earlier link is followed by
 * UpdatePlanAndOverlay, which rebuilds the plan and redraws both overlay rectangles. Membership
 * state is restored when the window loads, and through EnsureCoreAccess it gates the add, detect,
 * save and batch actions. Settings are loaded in the constructor and written back when a batch
 * starts, when the AI mode or output folder changes, and when the window closes.
 */
using Microsoft.Win32;
using Seltetix.MemberClient;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LordaVik.Models;
using LordaVik.Services;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;

namespace LordaVik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bitmap shown in the preview and the pixel space in which _subjectBox and _currentPlan
        /// are expressed. After an auto-straighten it is replaced by the rotated bitmap, so both
        /// later boxes refer to the rotated pixels. It is null when no image is loaded or the last
        /// read failed.
        /// </summary>
        private BitmapSource? _originalImage;
        /// <summary>
        /// Subject box in source-pixel coordinates. It is set by CreateDefaultSubjectBox on each
        /// selection, by a finished mouse drag, or by detection, and is null before any image is
        /// loaded.
        /// </summary>
        private PixelRect? _subjectBox;
        /// <summary>
        /// Plan that CropCalculator built from the current box and settings. Every failed
        /// validation in UpdatePlanAndOverlay resets it to null, and SaveCurrent_Click does nothing
        /// while it is null.
        /// </summary>
        private CropPlan? _currentPlan;

        /// <summary>
        /// Drag origin in PreviewHost coordinates; it is only read while _isDrawing is true.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// True from a left-button press inside the displayed image until the button is released;
        /// MouseMove and MouseLeftButtonUp return early while it is false.
        /// </summary>
        private bool _isDrawing;

        /// <summary>
        /// Full paths already in the list, compared case-insensitively. Together with
        /// Path.GetFullPath in AddFiles, this lets the same file reached by a different casing or a
        /// relative path be skipped. ClearList_Click empties it so the files can be added again.
        /// </summary>
        private readonly HashSet<string> _knownFiles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created lazily by EnsureSubjectDetectorAsync. When the AI mode changes it is disposed
        /// and set back to null, so the next detection loads the model for the new mode.
        /// </summary>
        private ISubjectDetector? _subjectDetector;
        /// <summary>
        /// Holds either "cpu" or "gpu"; LoadSettings maps any other stored value to "cpu".
        /// </summary>
        private string _aiMode = "cpu";
        /// <summary>
        /// Non-null exactly while BatchProcess_Click runs. Other handlers test it as the "batch
        /// running" flag, not only for cancelling.
        /// </summary>
        private CancellationTokenSource? _batchCancellation;
        /// <summary>
        /// True while a single-image detection is awaiting. Together with _batchCancellation it
        /// decides whether the detector may be disposed on close or on a mode switch.
        /// </summary>
        private bool _isDetecting;
        /// <summary>
        /// Set while SynchronizeRatioAndOutputSize writes into controls, so the change events those
        /// writes raise return early in Settings_Changed instead of re-entering the
        /// synchronisation.
        /// </summary>
        private bool _isSynchronizingSettings;
        /// <summary>
        /// Created in the constructor, shared with MemberWindow, and disposed in OnClosed.
        /// </summary>
        private readonly SeltetixMemberClient _memberClient;
        /// <summary>
        /// Starts as a freshly constructed state, and Window_Loaded replaces it with the restored
        /// one.
        /// </summary>
        private SeltetixMemberState _memberState = new();

        /// <summary>
        /// List bound by the window; DataContext = this in the constructor exposes it to the XAML
        /// bindings.
        /// </summary>
        public ObservableCollection<ImageItem> ImageItems { get; } = new();

        public MainWindow()
        {
            // Must come first because LoadSettings writes into named controls that
            // InitializeComponent creates.
            InitializeComponent();
            _memberClient = new SeltetixMemberClient(new SeltetixMemberOptions
            {
                ProductName = "ralnoto",
                ProductCode = "LORDAVIK",
                AppVersion = "1.1.2"
            });
            DataContext = this;
            // Running before the window is shown lets RestoreWindowPlacement set position and size
            // before the first display. The change events raised by these writes hit
            // Settings_Changed while IsLoaded is still false and return early.
            LoadSettings();
        }

        /// <summary>
        /// The content grid is disabled before the membership restore is awaited, so no action can
        /// run until ApplyMemberState has decided on entitlement. Only HttpRequestException and
        /// TaskCanceledException, which also covers timeouts, are turned into a state that carries
        /// a connection message.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows any error in the settings loaded by the constructor and sets the batch button
            // state before the user does anything.
            ShowImmediateParameterValidation();
            UpdatePlanAndOverlay();
            MainContentGrid.IsEnabled = false;
            MemberNameTextBlock.Text = "正在验证";
            MemberStatusTextBlock.Text = "正在恢复会员授权……";
            try
            {
                SeltetixMemberState restoredState = await _memberClient.RestoreAsync();
                _memberState = restoredState;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // A new state carrying only the message replaces the previous one; its other
                // values are those of a freshly constructed state.
                _memberState = new SeltetixMemberState { Message = "暂时无法连接会员服务器。" };
            }
            ApplyMemberState();
        }

        /// <summary>
        /// Gated by EnsureCoreAccess, which shows its own explanation. The "all files" filter
        /// choice is harmless because AddFiles drops anything ImageFileService.IsSupported rejects.
        /// </summary>
        private void AddImages_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCoreAccess())
            {
                return;
            }

            OpenFileDialog dialog = new()
            {
                Title = "选择需要处理的图片",
                Filter = "支持的图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp|所有文件|*.*",
                Multiselect = true,
                CheckFileExists = true
            };

            if (dialog.ShowDialog(this) == true)
            {
                AddFiles(dialog.FileNames);
            }
        }

        /// <summary>
        /// Which files in the folder are returned is left to ImageFileService.EnumerateImages.
        /// AddFiles still filters and de-duplicates the result.
        /// </summary>
        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCoreAccess())
            {
                return;
            }

            OpenFolderDialog dialog = new()
            {
                Title = "选择图片文件夹",
                Multiselect = false
            };

            if (dialog.ShowDialog(this) == true)
            {
                AddFiles(ImageFileService.EnumerateImages(dialog.FolderName));
            }
        }

        /// <summary>
        /// Disables the list and the button and sets _isDetecting, so the selection cannot change
        /// mid-run and a mode switch is refused. The input is prepared on the UI thread before
        /// Task.Run, and only the prepared input is handed to the worker for inference. The result
        /// is applied only if the preview still shows the same bitmap.
        /// </summary>
        private async void AutoDetect_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCoreAccess())
            {
                return;
            }

            if (_originalImage is null)
            {
                return;
            }

            AutoDetectButton.IsEnabled = false;
            ImageListBox.IsEnabled = false;
            _isDetecting = true;
            DetectionInfoTextBlock.Text = "正在加载本地模型并识别，请稍候……";
            StatusTextBlock.Text = "AI 正在识别主体";

            try
            {
                await EnsureSubjectDetectorAsync();

                // The bitmap is captured here so the identity check after the await can tell
                // whether _originalImage was replaced meanwhile, for example by ClearList_Click
                // setting it to null.
                BitmapSource source = _originalImage;
                PreparedSubjectInput prepared = BiRefNetSubjectDetector.PrepareInput(source);
                // DetectPrepared is called on the concrete type. Any other detector raises
                // InvalidOperationException, which the catch below reports like a load failure.
                BiRefNetSubjectDetector detector = _subjectDetector as BiRefNetSubjectDetector
                    ?? throw new InvalidOperationException("AI 模型未正确加载。");
                SubjectDetectionResult result = await Task.Run(() => detector.DetectPrepared(prepared));
                // A result computed for a bitmap that is no longer shown is discarded without
                // touching the box or the messages.
                if (source != _originalImage)
                {
                    return;
                }

                // The image is straightened only when the checkbox is on and the angle is at least
                // 1 degree. For example, 0.6 keeps the original bitmap and BoundingBox, while -3.2
                // rotates the bitmap and switches to StraightenedBoundingBox, which is expressed
                // in the rotated image's pixels.
                double appliedAngle = 0;
                if (AutoStraightenCheckBox.IsChecked == true
                    && Math.Abs(result.StraightenAngleDegrees) >= 1)
                {
                    // From now on the preview and all later plans use the rotated bitmap, until a
                    // new selection reloads the file from disk; detecting again works on this
                    // rotated image.
                    _originalImage = ImageStraightener.Rotate(source, result.StraightenAngleDegrees);
                    PreviewImage.Source = _originalImage;
                    _subjectBox = result.StraightenedBoundingBox;
                    appliedAngle = result.StraightenAngleDegrees;
                }
                else
                {
                    _subjectBox = result.BoundingBox;
                }

                // Recomputes the plan against the new box and, after a rotation, against the new
                // image size.
                UpdatePlanAndOverlay();
                // The message variant follows the angle actually applied. Confidence is formatted
                // as a whole percentage (0.873 shows as 87 %) and the inference time with one
                // decimal.
                DetectionInfoTextBlock.Text = Math.Abs(appliedAngle) < 1
                    ? $"AI 识别完成 · 无需摆正 · 置信度 {result.Confidence:P0} · {result.InferenceTime.TotalSeconds:F1} 秒"
                    : $"AI 识别完成 · 已摆正 {Math.Abs(appliedAngle):F1}° · 置信度 {result.Confidence:P0} · {result.InferenceTime.TotalSeconds:F1} 秒";
                StatusTextBlock.Text = "AI 主体框已生成，可手动微调";
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or NotSupportedException or Microsoft.ML.OnnxRuntime.OnnxRuntimeException)
            {
                DetectionInfoTextBlock.Text = "AI 识别失败，仍可继续手动框选";
                StatusTextBlock.Text = "AI 识别失败";
                MessageBox.Show(this, $"自动识别失败：{exception.Message}\n\n可以继续使用手动框选。", "识别失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Clearing this flag allows mode switches again and lets OnClosed dispose the
                // detector.
                _isDetecting = false;
                // A batch started meanwhile keeps the list and the button off until it ends. The
                // button is re-enabled only when an image is loaded. If the selection failed
                // meanwhile, it stays off.
                ImageListBox.IsEnabled = _batchCancellation is null;
                AutoDetectButton.IsEnabled = _batchCancellation is null && _originalImage is not null;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs before anything is disposed so the current window bounds and control values are
            // stored.
            SaveSettings();
            // Only signals the batch; the loop stops at its next cancellation check, not
            // immediately.
            _batchCancellation?.Cancel();
            // A detector still running inference on a worker thread is left to the process exit.
            if (_batchCancellation is null && !_isDetecting)
            {
                _subjectDetector?.Dispose();
            }
            // The member client is disposed on every close, whatever the detector state.
            _memberClient.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// The model file is chosen by _aiMode from a Models folder under the application base
        /// directory. Construction, which loads the model, runs on a worker thread to keep the UI
        /// responsive. An exception from the constructor propagates to the caller, and both callers
        /// catch the load-related exception types.
        /// </summary>
        private async Task EnsureSubjectDetectorAsync()
        {
            if (_subjectDetector is not null)
            {
                return;
            }

            // Only the exact value "gpu" selects the GPU model; "cpu" and anything else select the
            // default model.
            bool useGpu = _aiMode == "gpu";
            string modelFileName = useGpu
                ? BiRefNetSubjectDetector.GpuModelFileName
                : BiRefNetSubjectDetector.ModelFileName;
            string modelPath = Path.Combine(AppContext.BaseDirectory, "Models", modelFileName);
            BiRefNetSubjectDetector detector = await Task.Run(() => new BiRefNetSubjectDetector(modelPath, useGpu));
            // A detection and a batch can both start a load. The first one loaded is kept and the
            // other is released.
            if (_subjectDetector is null)
            {
                _subjectDetector = detector;
            }
            else
            {
                detector.Dispose();
            }
        }

        private void OpenAdvancedSettings_Click(object sender, RoutedEventArgs e)
        {
            // A running batch or detection holds a reference to the current detector. Switching
            // mode would dispose it mid-inference, so switching is refused until both have ended.
            if (_batchCancellation is not null || _isDetecting)
            {
                MessageBox.Show(this, "请等待当前识别或批量处理结束后再切换 AI 模式。", "暂时无法切换", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dialog opens with the current mode preselected.
            AdvancedSettingsWindow window = new(_aiMode)
            {
                Owner = this
            };

            // Cancelling the dialog or keeping the same mode leaves the loaded detector in place.
            if (window.ShowDialog() != true || window.SelectedAiMode == _aiMode)
            {
                return;
            }

            // The old detector is released and the field cleared, so the next
            // EnsureSubjectDetectorAsync loads the model file for the new mode rather than reusing
            // the old one.
            _subjectDetector?.Dispose();
            _subjectDetector = null;
            _aiMode = window.SelectedAiMode;
            // Persisted immediately so the mode survives a crash or forced exit before close.
            SaveSettings();

            string modeName = _aiMode == "gpu" ? "高速模式" : "稳定模式";
            DetectionInfoTextBlock.Text = $"已切换为 {modeName}，下次识别时加载对应模型";
            StatusTextBlock.Text = $"AI 模式：{modeName}";
        }

        /// <summary>
        /// Not gated by EnsureCoreAccess, because this dialog is where the user logs in or
        /// refreshes entitlement. Whatever state the dialog ends with replaces ours, however it was
        /// closed, and ApplyMemberState then re-gates the content grid.
        /// </summary>
        private void MemberArea_Click(object sender, RoutedEventArgs e)
        {
            MemberWindow memberWindow = new(_memberClient, _memberState)
            {
                Owner = this
            };
            memberWindow.ShowDialog();
            _memberState = memberWindow.MemberState;
            ApplyMemberState();
        }

        /// <summary>
        /// Uses the same entitlement test as EnsureCoreAccess, an entitled state that also allows
        /// the "AllFeatures" module. It produces one of three views: logged out; logged in and
        /// entitled, showing the expiry; or logged in without entitlement, which separately tells
        /// apart entitlement that lacks the module.
        /// </summary>
        private void ApplyMemberState()
        {
            bool isEntitled = _memberState.IsEntitled && _memberState.CanUseModule("AllFeatures");
            MainContentGrid.IsEnabled = isEntitled;
            // Cleared first so a previous account's avatar does not remain when the new state has
            // no usable avatar URL.
            MemberAvatarImageBrush.ImageSource = null;

            if (!_memberState.IsLoggedIn)
            {
                MemberAvatarTextBlock.Text = "轻";
                MemberNameTextBlock.Text = "未登录";
                MemberStatusTextBlock.Text = "点击登录轻稳堂会员";
                StatusTextBlock.Text = "请先登录并开通会员授权";
                return;
            }

            // The nickname is preferred, then the account. The letter avatar takes the first
            // character, and a blank name falls back to a fixed placeholder character.
            string displayName = string.IsNullOrWhiteSpace(_memberState.Nickname)
                ? _memberState.Account
                : _memberState.Nickname;
            MemberAvatarTextBlock.Text = string.IsNullOrWhiteSpace(displayName)
                ? "轻"
                : displayName[..1];
            // A remote avatar is loaded only from an absolute https URL whose host is the one
            // allowed domain or one of its subdomains; anything else keeps the letter avatar.
            if (Uri.TryCreate(_memberState.AvatarUrl, UriKind.Absolute, out Uri? avatarUri)
                && avatarUri.Scheme == Uri.UriSchemeHttps
                && (avatarUri.Host.Equals("dortebex.example", StringComparison.OrdinalIgnoreCase)
                    || avatarUri.Host.EndsWith(".dortebex.example", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    // Only IOException and NotSupportedException raised while constructing the
                    // BitmapImage are caught; either leaves the brush empty.
                    MemberAvatarImageBrush.ImageSource = new BitmapImage(avatarUri);
                }
                catch (Exception exception) when (exception is IOException or NotSupportedException)
                {
                    MemberAvatarImageBrush.ImageSource = null;
                }
            }
            MemberNameTextBlock.Text = displayName;

            if (isEntitled)
            {
                // ExpireAt is parsed as a DateTimeOffset and shown as a local date in yyyy-MM-dd
                // form. An unparsable value shows a fixed text instead.
                string expiryText = DateTimeOffset.TryParse(_memberState.ExpireAt, out DateTimeOffset expireAt)
                    ? expireAt.ToLocalTime().ToString("yyyy-MM-dd")
                    : "有效期以后台为准";
                // The prefix tells offline authorisation apart from online authorisation.
                MemberStatusTextBlock.Text = (_memberState.IsOffline ? "离线授权" : "授权有效") + " · " + expiryText;
                StatusTextBlock.Text = "会员授权验证通过";
                return;
            }

            // Both texts separate an entitled account that lacks the module from an account with
            // no entitlement at all.
            MemberStatusTextBlock.Text = _memberState.IsEntitled ? "授权缺少功能权限" : "未开通 · 99 元/年/台";
            StatusTextBlock.Text = _memberState.IsEntitled ? "当前授权未包含本产品功能" : "当前会员尚未开通本产品";
        }

        /// <summary>
        /// Returns true only for an entitled state that allows the "AllFeatures" module.
        /// Window_DragOver passes false because it fires repeatedly during a drag and must not open
        /// dialogs. The message is chosen in order: not logged in, then entitled but missing the
        /// module, then not purchased.
        /// </summary>
        private bool EnsureCoreAccess(bool showMessage = true)
        {
            if (_memberState.IsEntitled && _memberState.CanUseModule("AllFeatures"))
            {
                return true;
            }

            if (showMessage)
            {
                string message = !_memberState.IsLoggedIn
                    ? "请先登录轻稳堂会员，并开通本产品后使用。"
                    : _memberState.IsEntitled
                        ? "当前授权未包含主体裁切功能，请刷新授权或联系轻稳堂。"
                        : "当前账号尚未开通本产品。\n\n价格：99 元/年/台。";
                MessageBox.Show(this, message, "会员授权提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return false;
        }

        /// <summary>
        /// Ignored entirely while a batch runs. Window_Drop still reaches this method because only
        /// the add buttons are disabled during a batch. Each path must have a supported extension
        /// and exist, and it is normalised with GetFullPath before the duplicate check.
        /// </summary>
        private void AddFiles(IEnumerable<string> filePaths)
        {
            if (_batchCancellation is not null)
            {
                return;
            }

            int added = 0;
            foreach (string path in filePaths)
            {
                if (!ImageFileService.IsSupported(path) || !File.Exists(path))
                {
                    continue;
                }

                string fullPath = Path.GetFullPath(path);
                if (!_knownFiles.Add(fullPath))
                {
                    continue;
                }

                ImageItems.Add(new ImageItem { FilePath = fullPath });
                added++;
            }

            // Selecting index 0 raises ImageListBox_SelectionChanged, which loads that image. An
            // existing selection is left alone, so adding more files does not replace the image
            // being edited.
            if (ImageListBox.SelectedItem is null && ImageItems.Count > 0)
            {
                ImageListBox.SelectedIndex = 0;
            }

            // The status reports how many files were actually added; when no new file was added,
            // it reports that no new supported image was found.
            UpdateCountAndStatus(added > 0 ? $"已添加 {added} 张图片" : "没有发现新的支持图片");
        }

        /// <summary>
        /// A null selection, for example after ImageItems.Clear, returns without touching the
        /// preview because ClearList_Click resets it itself. A successful load replaces the bitmap
        /// and resets the subject box to the default centred one, discarding any earlier box or
        /// detection for the previously shown image.
        /// </summary>
        private void ImageListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ImageListBox.SelectedItem is not ImageItem item)
            {
                return;
            }

            try
            {
                // Every selection reads the file from disk again, so an earlier straighten of this
                // image is not kept.
                _originalImage = ImageCropper.LoadOriginal(item.FilePath);
                PreviewImage.Source = _originalImage;
                EmptyPreviewPanel.Visibility = Visibility.Collapsed;
                PreviewInfoTextBlock.Text = $"{item.FileName}  ·  {_originalImage.PixelWidth} × {_originalImage.PixelHeight}";

                CreateDefaultSubjectBox();
                AutoDetectButton.IsEnabled = true;
                DetectionInfoTextBlock.Text = "可点击 AI 自动识别，也可直接拖动红框手动调整";
                StatusTextBlock.Text = "图片已加载，请拖动红框重新框选主体";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // The bitmap and preview are cleared and the detect button disabled so no action
                // works on a stale image.
                _originalImage = null;
                AutoDetectButton.IsEnabled = false;
                PreviewImage.Source = null;
                EmptyPreviewPanel.Visibility = Visibility.Visible;
                PreviewInfoTextBlock.Text = "无法读取这张图片";
                StatusTextBlock.Text = "图片读取失败";
                MessageBox.Show(this, "无法读取所选图片，请确认文件完整且格式受支持。", "读取失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Centres a box covering 60% of each side. For example, a 4000×3000 image gets a 2400×1800
        /// box at (800, 600).
        /// </summary>
        private void CreateDefaultSubjectBox()
        {
            if (_originalImage is null)
            {
                return;
            }

            double centerWidth = _originalImage.PixelWidth * 0.60;
            double centerHeight = _originalImage.PixelHeight * 0.60;

            _subjectBox = new PixelRect(
                (_originalImage.PixelWidth - centerWidth) / 2,
                (_originalImage.PixelHeight - centerHeight) / 2,
                centerWidth,
                centerHeight);

            UpdatePlanAndOverlay();
        }

        /// <summary>
        /// Resets the list, the known paths and all per-image state, so the same files can be added
        /// again. Clearing ImageItems empties the selection; SelectionChanged then sees a null item
        /// and returns, which is why the preview and buttons are reset here explicitly.
        /// </summary>
        private void ClearList_Click(object sender, RoutedEventArgs e)
        {
            ImageItems.Clear();
            _knownFiles.Clear();
            _originalImage = null;
            _subjectBox = null;
            _currentPlan = null;

            PreviewImage.Source = null;
            EmptyPreviewPanel.Visibility = Visibility.Visible;
            SubjectRectangle.Visibility = Visibility.Collapsed;
            CropRectangle.Visibility = Visibility.Collapsed;
            PreviewInfoTextBlock.Text = "尚未选择图片";

            SaveCurrentButton.IsEnabled = false;
            AutoDetectButton.IsEnabled = false;
            UpdateCountAndStatus("列表已清空");
        }

        /// <summary>
        /// Shows the copy cursor only when access is granted and the data carries dropped files.
        /// Setting Handled keeps the chosen effect from being overridden by the default drag-over
        /// handling of the window's content.
        /// </summary>
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = EnsureCoreAccess(false) && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Existing files are passed on as they are, and AddFiles filters their extensions. Folders
        /// are expanded through ImageFileService.EnumerateImages. Paths that are neither a file nor
        /// a folder are ignored.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (!EnsureCoreAccess())
            {
                return;
            }

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
            {
                return;
            }

            List<string> collected = new();
            foreach (string path in paths)
            {
                if (File.Exists(path))
                {
                    collected.Add(path);
                    continue;
                }

                if (Directory.Exists(path))
                {
                    collected.AddRange(ImageFileService.EnumerateImages(path));
                }
            }

            AddFiles(collected);
        }

        /// <summary>
        /// A drag starts only when the press lands inside the area the image actually occupies, not
        /// in the empty bands around it. Capturing the mouse keeps move and release events arriving
        /// when the pointer leaves the host. The crop rectangle is hidden while drawing because it
        /// belongs to the old box.
        /// </summary>
        private void PreviewHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_originalImage is null)
            {
                return;
            }

            Point point = e.GetPosition(PreviewHost);
            Rect imageRect = GetDisplayedImageRect();
            if (!imageRect.Contains(point))
            {
                return;
            }

            _dragStart = point;
            _isDrawing = true;
            PreviewHost.CaptureMouse();
            SetRectangle(SubjectRectangle, new Rect(point, point));
            SubjectRectangle.Visibility = Visibility.Visible;
            CropRectangle.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Points are clamped to the displayed image, so the box cannot extend past it.
        /// NormalizeRect keeps the width and height positive when the drag goes up or to the left.
        /// </summary>
        private void PreviewHost_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDrawing)
            {
                return;
            }

            Rect imageRect = GetDisplayedImageRect();
            Point current = ClampPoint(e.GetPosition(PreviewHost), imageRect);
            SetRectangle(SubjectRectangle, NormalizeRect(_dragStart, current));
        }

        /// <summary>
        /// Capture is released first so the mouse is freed even on the early return. A rectangle
        /// under 5 display units in either direction counts as a click: the previous box is redrawn
        /// and the crop rectangle restored through UpdatePlanAndOverlay. A larger one is converted
        /// to pixels and becomes the new subject box.
        /// </summary>
        private void PreviewHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDrawing || _originalImage is null)
            {
                return;
            }

            _isDrawing = false;
            PreviewHost.ReleaseMouseCapture();

            Rect imageRect = GetDisplayedImageRect();
            Point end = ClampPoint(e.GetPosition(PreviewHost), imageRect);
            Rect display = NormalizeRect(_dragStart, end);

            if (display.Width < 5 || display.Height < 5)
            {
                UpdatePlanAndOverlay();
                return;
            }

            _subjectBox = DisplayToPixelRect(display, imageRect);
            UpdatePlanAndOverlay();
            StatusTextBlock.Text = "主体框已更新";
        }

        /// <summary>
        /// Shared change handler for the settings controls. It returns early before the window has
        /// loaded (writes from LoadSettings) and during synchronisation writes.
        /// SynchronizeRatioAndOutputSize runs before the plan is rebuilt, so the plan and the
        /// validation see the synchronised ratio and size.
        /// </summary>
        private void Settings_Changed(object? sender, EventArgs e)
        {
            if (!IsLoaded || _isSynchronizingSettings)
            {
                return;
            }

            CustomRatioGrid.Visibility = GetSelectedTag(AspectRatioComboBox) == "custom"
                ? Visibility.Visible
                : Visibility.Collapsed;

            CustomColorTextBox.Visibility = GetSelectedTag(PaddingColorComboBox) == "custom"
                ? Visibility.Visible
                : Visibility.Collapsed;

            bool useOutputSize = UseOutputSizeCheckBox.IsChecked == true;
            OutputWidthTextBox.IsEnabled = useOutputSize;
            OutputHeightTextBox.IsEnabled = useOutputSize;
            DimensionPriorityPanel.IsEnabled = useOutputSize;

            SynchronizeRatioAndOutputSize(sender);

            UpdatePlanAndOverlay();
            ShowImmediateParameterValidation();
        }

        /// <summary>
        /// Does nothing unless a fixed output size is used. With size priority, an edit to either
        /// size box or a click on the size radio copies the size into a custom ratio; for example,
        /// 1600×900 becomes a custom ratio of 1600:900. Any other case derives one size from the
        /// current ratio: a height edit sets width = round(height × ratio), and any other sender
        /// sets height = round(width / ratio). For example, width 1200 with ratio 1.5 gives height
        /// 800. Results are clamped to 1–20000.
        /// </summary>
        private void SynchronizeRatioAndOutputSize(object? sender)
        {
            if (UseOutputSizeCheckBox.IsChecked != true)
            {
                return;
            }

            bool widthValid = int.TryParse(OutputWidthTextBox.Text, out int outputWidth)
                && outputWidth is >= 1 and <= 20000;
            bool heightValid = int.TryParse(OutputHeightTextBox.Text, out int outputHeight)
                && outputHeight is >= 1 and <= 20000;
            bool sizeChanged = sender == OutputWidthTextBox || sender == OutputHeightTextBox;

            // The flag is set before any write and reset in finally, so the early returns inside
            // the try also clear it.
            _isSynchronizingSettings = true;
            try
            {
                // “按最终尺寸优先”时让比例跟随最终尺寸。
                if (SizePriorityRadio.IsChecked == true && (sizeChanged || sender == SizePriorityRadio))
                {
                    // An invalid width or height leaves the ratio controls untouched until both
                    // parse into range.
                    if (!widthValid || !heightValid)
                    {
                        return;
                    }

                    SelectComboBoxTag(AspectRatioComboBox, "custom", "custom");
                    CustomRatioWidthTextBox.Text = outputWidth.ToString(CultureInfo.InvariantCulture);
                    CustomRatioHeightTextBox.Text = outputHeight.ToString(CultureInfo.InvariantCulture);
                    CustomRatioGrid.Visibility = Visibility.Visible;
                    return;
                }

                // An "auto" ratio gives null here, so with no ratio to follow the sizes are left
                // as typed.
                if (!TryGetTargetRatio(out double? ratio, out _) || ratio is null or <= 0)
                {
                    return;
                }

                // A change from the ratio combobox or the custom ratio boxes falls through to the
                // width branch, so a ratio change recomputes the height from the width.
                if (sender == OutputHeightTextBox && heightValid)
                {
                    OutputWidthTextBox.Text = Math.Clamp(
                        (int)Math.Round(outputHeight * ratio.Value),
                        1,
                        20000).ToString(CultureInfo.InvariantCulture);
                }
                else if (widthValid)
                {
                    OutputHeightTextBox.Text = Math.Clamp(
                        (int)Math.Round(outputWidth / ratio.Value),
                        1,
                        20000).ToString(CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                _isSynchronizingSettings = false;
            }
        }

        /// <summary>
        /// At most one message is shown, and a parameter error takes precedence over an
        /// output-directory error. The batch button is touched only while no batch runs, because
        /// SetBatchUiState owns it during a batch. This method only ever disables the save button;
        /// enabling it is left to UpdatePlanAndOverlay, which needs a valid plan.
        /// </summary>
        private void ShowImmediateParameterValidation()
        {
            bool valid = TryValidateParameterInputs(out string error);
            bool outputValid = TryValidateOutputDirectoryText(out string outputError);
            string visibleError = !valid ? error : !outputValid ? outputError : string.Empty;
            ParameterErrorTextBlock.Text = string.IsNullOrEmpty(visibleError) ? string.Empty : $"⚠ {visibleError}";
            ParameterErrorTextBlock.Visibility = string.IsNullOrEmpty(visibleError)
                ? Visibility.Collapsed
                : Visibility.Visible;

            if (_batchCancellation is null)
            {
                BatchProcessButton.IsEnabled = valid && outputValid;
            }

            if (!valid)
            {
                SaveCurrentButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Combines every check in TryReadBatchSettings with one extra rule: ratio priority
        /// together with a fixed output size needs a fixed or custom ratio. With "auto" there is no
        /// ratio to derive the second size from.
        /// </summary>
        private bool TryValidateParameterInputs(out string error)
        {
            if (!TryReadBatchSettings(out _, out error))
            {
                return false;
            }

            if (UseOutputSizeCheckBox.IsChecked == true && RatioPriorityRadio.IsChecked == true)
            {
                string ratioTag = GetSelectedTag(AspectRatioComboBox);
                if (ratioTag == "auto")
                {
                    error = "比例优先并指定最终尺寸时，请选择固定比例或自定义比例。";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A text-only check that, unlike TryGetOutputDirectory, never creates the directory, so it
        /// can run on every settings change. It fails on blank text, a path GetFullPath rejects, or
        /// a path naming an existing file. A directory that does not exist yet passes.
        /// </summary>
        private bool TryValidateOutputDirectoryText(out string error)
        {
            error = string.Empty;
            string text = OutputDirectoryTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "请选择或输入批量输出目录。";
                return false;
            }

            try
            {
                string fullPath = Path.GetFullPath(text);
                if (File.Exists(fullPath))
                {
                    error = "批量输出目录不能是一个文件。";
                    return false;
                }
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                error = "批量输出目录格式无效，请重新输入。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The display scale depends on the host size, so the overlay has to be recomputed; the
        /// plan itself is rebuilt as a side effect of the same call.
        /// </summary>
        private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePlanAndOverlay();
        }

        /// <summary>
        /// Passes through three gates in order: image and box present, parameters valid, request
        /// buildable. Each failing gate clears the plan, disables saving, puts the reason in the
        /// plan text and still redraws, so a stale crop rectangle is hidden. An ArgumentException
        /// from CropCalculator.Calculate is treated the same way. Every path ends in DrawOverlays.
        /// </summary>
        private void UpdatePlanAndOverlay()
        {
            if (_originalImage is null || _subjectBox is null)
            {
                _currentPlan = null;
                SaveCurrentButton.IsEnabled = false;
                PlanInfoTextBlock.Text = "请先选择图片并框选主体";
                DrawOverlays();
                return;
            }

            if (!TryValidateParameterInputs(out string parameterError))
            {
                _currentPlan = null;
                SaveCurrentButton.IsEnabled = false;
                PlanInfoTextBlock.Text = parameterError;
                DrawOverlays();
                return;
            }

            if (!TryBuildRequest(out CropRequest? request, out string? error))
            {
                _currentPlan = null;
                SaveCurrentButton.IsEnabled = false;
                PlanInfoTextBlock.Text = error ?? "裁切参数无效";
                DrawOverlays();
                return;
            }

            try
            {
                _currentPlan = CropCalculator.Calculate(request);
                SaveCurrentButton.IsEnabled = true;
                // The success text shows the planned output size and whether the crop needs
                // padding beyond the image.
                PlanInfoTextBlock.Text = $"输出：{_currentPlan.OutputWidth} × {_currentPlan.OutputHeight} px\n" +
                                         (_currentPlan.RequiresPadding ? "需要补边" : "原图范围足够，无需补边");
            }
            catch (ArgumentException exception)
            {
                _currentPlan = null;
                SaveCurrentButton.IsEnabled = false;
                PlanInfoTextBlock.Text = exception.Message;
            }

            DrawOverlays();
        }

        /// <summary>
        /// Builds the request for the image shown in the preview. The single padding value is
        /// applied to all four sides. Output width and height are set only when the checkbox is on,
        /// and both must be integers from 1 to 20000. A null ratio means "auto". The image size
        /// comes from the current bitmap, which is the rotated one after a straighten.
        /// </summary>
        private bool TryBuildRequest(out CropRequest? request, out string? error)
        {
            request = null;
            error = null;

            if (_originalImage is null || _subjectBox is null)
            {
                error = "请先选择图片并框选主体";
                return false;
            }

            if (!TryReadDouble(PaddingTextBox.Text, out double padding) || padding < 0 || padding > 1000)
            {
                error = "留白请输入 0～1000 之间的数字";
                return false;
            }

            int? outputWidth = null;
            int? outputHeight = null;

            if (UseOutputSizeCheckBox.IsChecked == true)
            {
                if (!int.TryParse(OutputWidthTextBox.Text, out int width) || width < 1 || width > 20000 ||
                    !int.TryParse(OutputHeightTextBox.Text, out int height) || height < 1 || height > 20000)
                {
                    error = "输出宽高请输入 1～20000 之间的整数";
                    return false;
                }

                outputWidth = width;
                outputHeight = height;
            }

            // On failure the ratio error is already in the error parameter, so it is returned as
            // it is.
            if (!TryGetTargetRatio(out double? targetAspectRatio, out error))
            {
                return false;
            }

            request = new CropRequest
            {
                ImageWidth = _originalImage.PixelWidth,
                ImageHeight = _originalImage.PixelHeight,
                SubjectBox = _subjectBox.Value,
                PaddingTopPercent = padding,
                PaddingBottomPercent = padding,
                PaddingLeftPercent = padding,
                PaddingRightPercent = padding,
                TargetAspectRatio = targetAspectRatio,
                OutputWidth = outputWidth,
                OutputHeight = outputHeight
            };

            return true;
        }

        /// <summary>
        /// The selected tag decides the source. "auto" succeeds with a null ratio. "custom" divides
        /// the two custom boxes; for example, 4 and 3 give 1.333…. Any other tag is parsed as the
        /// ratio number itself and must be positive.
        /// </summary>
        private bool TryGetTargetRatio(out double? ratio, out string? error)
        {
            ratio = null;
            error = null;

            string tag = GetSelectedTag(AspectRatioComboBox);

            if (tag == "auto")
            {
                return true;
            }

            if (tag == "custom")
            {
                if (!TryReadDouble(CustomRatioWidthTextBox.Text, out double width) ||
                    width <= 0 ||
                    !TryReadDouble(CustomRatioHeightTextBox.Text, out double height) ||
                    height <= 0)
                {
                    error = "自定义比例必须是两个大于 0 的数字";
                    return false;
                }

                ratio = width / height;
                return true;
            }

            // TryReadDouble tries the current culture first and then the invariant culture, so
            // preset tags parse the same under any locale.
            if (TryReadDouble(tag, out double presetRatio) && presetRatio > 0)
            {
                ratio = presetRatio;
                return true;
            }

            error = "请选择有效的目标比例";
            return false;
        }

        /// <summary>
        /// Requires access, a loaded image, a valid plan and a selected item. The settings are read
        /// again only for the padding colour, JPEG quality and extension; the geometry comes from
        /// _currentPlan as shown in the preview.
        /// </summary>
        private void SaveCurrent_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCoreAccess())
            {
                return;
            }

            if (_originalImage is null || _currentPlan is null || ImageListBox.SelectedItem is not ImageItem item)
            {
                return;
            }

            // On success TryReadBatchSettings always assigns settings, which is why the
            // null-forgiving operator below holds.
            if (!TryReadBatchSettings(out BatchSettings? settings, out string settingsError))
            {
                MessageBox.Show(this, settingsError, "参数错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The default name follows CreateUniqueOutputPath, and the dialog opens beside the
            // original image.
            SaveFileDialog dialog = new()
            {
                Title = "保存裁切结果",
                FileName = Path.GetFileNameWithoutExtension(item.FileName) + "_crop" + settings!.Extension,
                InitialDirectory = item.DirectoryName
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // After an auto-straighten `_originalImage` is the straightened bitmap, which the
                // current plan was calculated on.
                ImageCropper.Save(_originalImage, _currentPlan, dialog.FileName, settings.PaddingColor, settings.JpegQuality);
                StatusTextBlock.Text = $"已保存：{Path.GetFileName(dialog.FileName)}";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                MessageBox.Show(this, $"保存失败：{exception.Message}", "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Gates on access, a free batch slot, a non-empty list, valid parameters and a usable
        /// output folder. It then processes a snapshot of the list on the detector, each image
        /// independently: load from disk, detect, optionally straighten, plan, pick a unique name
        /// and save. Any exception for one image is recorded as a failure and the loop continues.
        /// Cancellation is checked before each image and after each inference. The outer catch only
        /// sees failures outside the per-image block, such as a model that fails to load.
        /// </summary>
        private async void BatchProcess_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCoreAccess())
            {
                return;
            }

            if (_batchCancellation is not null)
            {
                return;
            }

            if (ImageItems.Count == 0)
            {
                MessageBox.Show(this, "请先添加需要处理的图片。", "没有图片", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // TryValidateParameterInputs already runs TryReadBatchSettings internally; the second
            // call is what yields the settings object used below.
            if (!TryValidateParameterInputs(out string parameterError) || !TryReadBatchSettings(out BatchSettings? settings, out string? settingsError))
            {
                MessageBox.Show(
                    this,
                    parameterError,
                    "参数错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // TryGetOutputDirectory creates a missing directory, so a directory is only created
            // once all parameters have passed.
            if (!TryGetOutputDirectory(out string outputDirectory, out string outputError))
            {
                MessageBox.Show(
                    this,
                    outputError,
                    "输出目录无效",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            SaveSettings();

            // Snapshot of the items; AddFiles refuses changes while the batch runs anyway.
            List<ImageItem> items = ImageItems.ToList();
            List<string> failures = new();
            int succeeded = 0;
            int inferenceCount = 0;
            double totalInferenceSeconds = 0;
            int straightenedCount = 0;
            DateTime startedAt = DateTime.Now;
            Stopwatch totalStopwatch = Stopwatch.StartNew();
            // Creating the source is what marks the batch as running for every other handler.
            _batchCancellation = new CancellationTokenSource();
            SetBatchUiState(true, items.Count);

            try
            {
                BatchInfoTextBlock.Text = "正在加载本地 AI 模型……";
                await EnsureSubjectDetectorAsync();

                // EnsureSubjectDetectorAsync returns only after the field is set, so the field is
                // non-null here. Mode switches are refused while _batchCancellation is set, so
                // this reference stays valid for the whole loop.
                BiRefNetSubjectDetector detector = (BiRefNetSubjectDetector)_subjectDetector!;

                for (int index = 0; index < items.Count; index++)
                {
                    // Checked before each image, so a cancel that arrives between images starts no
                    // new one.
                    if (_batchCancellation.IsCancellationRequested)
                    {
                        break;
                    }

                    ImageItem item = items[index];
                    if (index == 0)
                    {
                        BatchInfoTextBlock.Text = $"正在处理 {index + 1}/{items.Count}：{item.FileName}\n首张完成后计算平均耗时和预计剩余时间";
                    }
                    else
                    {
                        // The estimate uses the elapsed time over the images finished so far. For
                        // example, 30 s after 3 images gives 10 s per image, and with 10 images in
                        // total, 7 remain, so about 70 s.
                        double averageSecondsPerImage = totalStopwatch.Elapsed.TotalSeconds / index;
                        double estimatedRemainingSeconds = averageSecondsPerImage * (items.Count - index);
                        BatchInfoTextBlock.Text =
                            $"正在处理 {index + 1}/{items.Count}：{item.FileName}\n平均 {FormatDuration(averageSecondsPerImage)}/张 · 预计剩余 {FormatDuration(estimatedRemainingSeconds)} · 成功 {succeeded} · 失败 {failures.Count}";
                    }
                    StatusTextBlock.Text = $"AI 批量处理 {index + 1}/{items.Count}";

                    try
                    {
                        // Each image is loaded fresh from disk and always cropped by the
                        // detector's box; the preview's manual box is never used here.
                        BitmapSource source = ImageCropper.LoadOriginal(item.FilePath);
                        PreparedSubjectInput prepared = BiRefNetSubjectDetector.PrepareInput(source);
                        SubjectDetectionResult result = await Task.Run(() => detector.DetectPrepared(prepared));
                        // A cancel that arrived during inference discards this image without
                        // saving it or counting it as a success or a failure.
                        if (_batchCancellation.IsCancellationRequested)
                        {
                            break;
                        }
                        totalInferenceSeconds += result.InferenceTime.TotalSeconds;
                        inferenceCount++;

                        PixelRect cropSourceBox = result.BoundingBox;
                        // Uses the same 1-degree threshold as single-image detection.
                        // AutoStraighten comes from the settings captured at the start, so
                        // toggling the checkbox mid-run has no effect.
                        if (settings.AutoStraighten && Math.Abs(result.StraightenAngleDegrees) >= 1)
                        {
                            source = ImageStraightener.Rotate(source, result.StraightenAngleDegrees);
                            cropSourceBox = result.StraightenedBoundingBox;
                            straightenedCount++;
                        }

                        CropPlan plan = CropCalculator.Calculate(new CropRequest
                        {
                            ImageWidth = source.PixelWidth,
                            ImageHeight = source.PixelHeight,
                            SubjectBox = cropSourceBox,
                            PaddingTopPercent = settings.Padding,
                            PaddingBottomPercent = settings.Padding,
                            PaddingLeftPercent = settings.Padding,
                            PaddingRightPercent = settings.Padding,
                            TargetAspectRatio = settings.TargetRatio,
                            OutputWidth = settings.OutputWidth,
                            OutputHeight = settings.OutputHeight
                        });

                        // Never overwrites an existing file, so a second input with the same file
                        // name from another folder gets a numbered suffix.
                        string outputPath = CreateUniqueOutputPath(outputDirectory, item.FileName, settings.Extension);
                        ImageCropper.Save(source, plan, outputPath, settings.PaddingColor, settings.JpegQuality);
                        succeeded++;
                    }
                    catch (Exception exception)
                    {
                        failures.Add($"{item.FileName}：{exception.Message}");
                    }

                    // This estimate counts the current image as done. For example, after index 4
                    // and 50 s the average is 10 s, and with 10 images in total, 5 remain, so
                    // about 50 s.
                    BatchProgressBar.Value = index + 1;
                    double completedElapsedSeconds = totalStopwatch.Elapsed.TotalSeconds;
                    double completedAverageSecondsPerImage = completedElapsedSeconds / (index + 1);
                    double completedEstimatedRemainingSeconds = completedAverageSecondsPerImage * (items.Count - index - 1);
                    BatchInfoTextBlock.Text =
                        $"已完成 {index + 1}/{items.Count} · 平均 {FormatDuration(completedAverageSecondsPerImage)}/张 · 预计剩余 {FormatDuration(completedEstimatedRemainingSeconds)}\n成功 {succeeded} · 失败 {failures.Count}";
                    // Lets the dispatcher handle queued input such as a cancel click and render
                    // the progress before the next image starts.
                    await Task.Yield();
                }
                totalStopwatch.Stop();

                DateTime finishedAt = DateTime.Now;
                // A cancel requested during the last image still makes the run count as cancelled.
                bool completed = !_batchCancellation.IsCancellationRequested;
                string summary = completed
                    ? $"批量处理完成。\n\n成功：{succeeded} 张\n失败：{failures.Count} 张\n总耗时：{FormatDuration(totalStopwatch.Elapsed.TotalSeconds)}"
                    : $"已取消。\n\n成功：{succeeded} 张\n失败：{failures.Count} 张";
                // Images skipped after a cancel are excluded, so averages are taken only over
                // images that ended as a success or a failure.
                int processedCount = succeeded + failures.Count;
                if (processedCount > 0)
                {
                    summary += $"\n平均每张总耗时：{FormatDuration(totalStopwatch.Elapsed.TotalSeconds / processedCount)}";
                }
                // The inference average covers every finished detection, including those whose
                // later crop or save failed.
                if (inferenceCount > 0)
                {
                    summary += $"\n平均 AI 识别耗时：{totalInferenceSeconds / inferenceCount:F2} 秒/张";
                }
                if (settings.AutoStraighten)
                {
                    summary += $"\n自动摆正：{straightenedCount} 张";
                }

                if (failures.Count > 0)
                {
                    // The message lists at most three failures; the log records only the count.
                    summary += "\n\n失败示例：\n" + string.Join("\n", failures.Take(3));
                }

                // A log that cannot be written only adds a note to the summary; the batch results
                // stand.
                try
                {
                    string logPath = WriteBatchLog(
                        outputDirectory,
                        startedAt,
                        finishedAt,
                        !completed,
                        succeeded,
                        failures,
                        processedCount,
                        totalInferenceSeconds,
                        inferenceCount,
                        settings);
                    summary += "\n\n处理日志：" + Path.GetFileName(logPath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    summary += "\n\n注意：处理完成，但日志文件写入失败。";
                }

                BatchInfoTextBlock.Text = completed
                    ? $"批量完成：成功 {succeeded}，失败 {failures.Count}"
                    : "批量处理已取消";
                StatusTextBlock.Text = completed ? "批量处理完成" : "已取消批量处理";
                MessageBox.Show(
                    this,
                    summary,
                    completed ? "批量处理完成" : "批量处理已取消",
                    MessageBoxButton.OK,
                    failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or NotSupportedException or Microsoft.ML.OnnxRuntime.OnnxRuntimeException)
            {
                BatchInfoTextBlock.Text = "批量处理无法启动";
                StatusTextBlock.Text = "批量处理失败";
                MessageBox.Show(this, $"批量处理无法启动：{exception.Message}", "批量处理失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Stopping an already stopped stopwatch has no effect, so this covers the
                // exception path.
                totalStopwatch.Stop();
                _batchCancellation.Dispose();
                // Clearing the field ends the "running" state that the other handlers check;
                // SetBatchUiState then restores the controls.
                _batchCancellation = null;
                SetBatchUiState(false, items.Count);
            }
        }

        /// <summary>
        /// Only requests cancellation. The loop notices it before the next image or after the
        /// current inference. The button stays disabled until SetBatchUiState(false) runs when the
        /// loop ends.
        /// </summary>
        private void CancelBatch_Click(object sender, RoutedEventArgs e)
        {
            if (_batchCancellation is null)
            {
                return;
            }

            _batchCancellation.Cancel();
            CancelBatchButton.IsEnabled = false;
            BatchInfoTextBlock.Text = "正在等待当前图片完成后取消……";
            StatusTextBlock.Text = "正在取消批量处理";
        }

        private void ChooseOutputDirectory_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new()
            {
                Title = "选择批量裁切结果保存目录",
                Multiselect = false
            };

            // TryGetOutputDirectory creates the folder typed in the box if it is missing, so even
            // opening this dialog can create it.
            if (TryGetOutputDirectory(out string currentDirectory, out _))
            {
                dialog.InitialDirectory = currentDirectory;
            }

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // The choice is persisted at once, and the text change itself runs through the normal
            // settings validation.
            OutputDirectoryTextBox.Text = dialog.FolderName;
            SaveSettings();
        }

        /// <summary>
        /// Trims the text, resolves it to a full path and creates the directory when it is absent.
        /// It fails on blank text, a path GetFullPath rejects, or a folder that cannot be created;
        /// in every failure case directory is left empty.
        /// </summary>
        private bool TryGetOutputDirectory(out string directory, out string error)
        {
            directory = string.Empty;
            error = string.Empty;

            string text = OutputDirectoryTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "请先选择批量输出目录。";
                return false;
            }

            try
            {
                directory = Path.GetFullPath(text);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                error = "输出目录路径无效，请重新选择。";
                return false;
            }

            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                error = "输出目录不存在且无法自动创建，请检查路径和权限。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each stored text is cut to a maximum length (32 characters, or 1024 for the output
        /// folder), and an empty value is replaced by its default. Combobox tags are matched
        /// case-insensitively, with a fallback tag. Visibility and enabled states are set directly
        /// here because Settings_Changed returns early before the window has loaded.
        /// </summary>
        private void LoadSettings()
        {
            AppSettings settings = SettingsManager.Load();
            PaddingTextBox.Text = LimitSetting(settings.Padding, 32, "20");
            SelectComboBoxTag(AspectRatioComboBox, settings.AspectRatioTag, "1");
            CustomRatioWidthTextBox.Text = LimitSetting(settings.CustomRatioWidth, 32, "1");
            CustomRatioHeightTextBox.Text = LimitSetting(settings.CustomRatioHeight, 32, "1");
            UseOutputSizeCheckBox.IsChecked = settings.UseOutputSize;
            // Only the stored value "size" (any case) selects size priority; everything else,
            // including an empty value, selects ratio priority.
            RatioPriorityRadio.IsChecked =
                !string.Equals(settings.DimensionPriority, "size", StringComparison.OrdinalIgnoreCase);
            // Set as the negation of the other radio so exactly one of the two is checked.
            SizePriorityRadio.IsChecked = !RatioPriorityRadio.IsChecked;
            OutputWidthTextBox.Text = LimitSetting(settings.OutputWidth, 32, "1200");
            OutputHeightTextBox.Text = LimitSetting(settings.OutputHeight, 32, "1200");
            SelectComboBoxTag(PaddingColorComboBox, settings.PaddingColorTag, "#FFFFFFFF");
            CustomColorTextBox.Text = LimitSetting(settings.CustomPaddingColor, 32, "#FFFFFF");
            SelectComboBoxTag(OutputFormatComboBox, settings.OutputFormatTag, "png");
            JpegQualityTextBox.Text = LimitSetting(settings.JpegQuality, 32, "95");
            OutputDirectoryTextBox.Text = LimitSetting(settings.OutputDirectory, 1024, string.Empty);
            // Normalises the stored mode so _aiMode only ever holds "cpu" or "gpu".
            _aiMode = string.Equals(settings.AiMode, "gpu", StringComparison.OrdinalIgnoreCase) ? "gpu" : "cpu";
            AutoStraightenCheckBox.IsChecked = settings.AutoStraighten;

            CustomRatioGrid.Visibility = GetSelectedTag(AspectRatioComboBox) == "custom"
                ? Visibility.Visible
                : Visibility.Collapsed;

            CustomColorTextBox.Visibility = GetSelectedTag(PaddingColorComboBox) == "custom"
                ? Visibility.Visible
                : Visibility.Collapsed;

            OutputWidthTextBox.IsEnabled = settings.UseOutputSize;
            OutputHeightTextBox.IsEnabled = settings.UseOutputSize;
            DimensionPriorityPanel.IsEnabled = settings.UseOutputSize;
            RestoreWindowPlacement(settings);
        }

        private void SaveSettings()
        {
            // In the normal state the live bounds are stored. When maximised or minimised,
            // RestoreBounds gives the size the window returns to, so the stored size never becomes
            // the full screen.
            Rect restoreBounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;
            // The result of TrySave is not checked, so a failed save does not interrupt the
            // caller.
            SettingsManager.TrySave(new AppSettings
            {
                Padding = PaddingTextBox.Text,
                AspectRatioTag = GetSelectedTag(AspectRatioComboBox),
                CustomRatioWidth = CustomRatioWidthTextBox.Text,
                CustomRatioHeight = CustomRatioHeightTextBox.Text,
                UseOutputSize = UseOutputSizeCheckBox.IsChecked == true,
                DimensionPriority = SizePriorityRadio.IsChecked == true ? "size" : "ratio",
                OutputWidth = OutputWidthTextBox.Text,
                OutputHeight = OutputHeightTextBox.Text,
                PaddingColorTag = GetSelectedTag(PaddingColorComboBox),
                CustomPaddingColor = CustomColorTextBox.Text,
                OutputFormatTag = GetSelectedTag(OutputFormatComboBox),
                JpegQuality = JpegQualityTextBox.Text,
                OutputDirectory = OutputDirectoryTextBox.Text.Trim(),
                AiMode = _aiMode,
                AutoStraighten = AutoStraightenCheckBox.IsChecked == true,
                WindowLeft = restoreBounds.IsEmpty ? null : restoreBounds.Left,
                WindowTop = restoreBounds.IsEmpty ? null : restoreBounds.Top,
                WindowWidth = restoreBounds.IsEmpty ? null : restoreBounds.Width,
                WindowHeight = restoreBounds.IsEmpty ? null : restoreBounds.Height,
                WindowMaximized = WindowState == WindowState.Maximized
            });
        }

        /// <summary>
        /// Restores the saved placement only when all four values are present and finite, the size
        /// lies between the window minimum and 10000, and at least a 120×80 part of the saved
        /// rectangle lies on the virtual screen. For example, a window saved at Left 5000 when the
        /// virtual screen is 3840 wide gives an empty intersection and keeps the default startup
        /// placement.
        /// </summary>
        private void RestoreWindowPlacement(AppSettings settings)
        {
            if (settings.WindowLeft is not { } left
                || settings.WindowTop is not { } top
                || settings.WindowWidth is not { } width
                || settings.WindowHeight is not { } height
                || !double.IsFinite(left)
                || !double.IsFinite(top)
                || !double.IsFinite(width)
                || !double.IsFinite(height)
                || width < MinWidth
                || height < MinHeight
                || width > 10000
                || height > 10000)
            {
                return;
            }

            Rect saved = new(left, top, width, height);
            Rect screen = new(
                SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight);
            Rect intersection = Rect.Intersect(saved, screen);
            if (intersection.IsEmpty || intersection.Width < 120 || intersection.Height < 80)
            {
                return;
            }

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            // The state is applied after the bounds, so leaving a restored maximised window
            // returns to the saved normal bounds.
            WindowState = settings.WindowMaximized ? WindowState.Maximized : WindowState.Normal;
        }

        /// <summary>
        /// Makes two passes over the ComboBoxItem entries: first the requested tag, then the
        /// fallback tag, both compared case-insensitively. If neither matches, the current
        /// selection is left as it is.
        /// </summary>
        private static void SelectComboBoxTag(ComboBox comboBox, string tag, string fallbackTag)
        {
            foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), fallbackTag, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// A null or empty value gives the fallback, and a longer one is truncated. For example, a
        /// 40-character value with a maximum of 32 keeps its first 32 characters.
        /// </summary>
        private static string LimitSetting(string value, int maximumLength, string fallback)
        {
            return string.IsNullOrEmpty(value)
                ? fallback
                : value.Length <= maximumLength ? value : value[..maximumLength];
        }

        /// <summary>
        /// Validated snapshot of the settings used for one save or one batch. A null TargetRatio
        /// means "auto", and null output sizes mean no fixed size.
        /// </summary>
        private sealed record BatchSettings(
            double Padding,
            double? TargetRatio,
            int? OutputWidth,
            int? OutputHeight,
            System.Windows.Media.Color PaddingColor,
            int JpegQuality,
            string Extension,
            bool AutoStraighten);

        /// <summary>
        /// The order of the checks decides which error is reported first: padding, ratio, output
        /// size, JPEG quality, colour, then the transparency rule. JPEG quality is validated even
        /// when the output is not JPEG. Every format tag other than "jpg" or "bmp" becomes .png.
        /// </summary>
        private bool TryReadBatchSettings(out BatchSettings? settings, out string error)
        {
            settings = null;
            error = string.Empty;

            if (!TryReadDouble(PaddingTextBox.Text, out double padding) || padding < 0 || padding > 1000)
            {
                error = "留白请输入 0～1000 之间的数字。";
                return false;
            }

            if (!TryGetTargetRatio(out double? targetRatio, out string? ratioError))
            {
                error = ratioError ?? "目标比例无效。";
                return false;
            }

            int? outputWidth = null;
            int? outputHeight = null;
            if (UseOutputSizeCheckBox.IsChecked == true)
            {
                if (!int.TryParse(OutputWidthTextBox.Text, out int width) || width < 1 || width > 20000 ||
                    !int.TryParse(OutputHeightTextBox.Text, out int height) || height < 1 || height > 20000)
                {
                    error = "输出宽高请输入 1～20000 之间的整数。";
                    return false;
                }
                outputWidth = width;
                outputHeight = height;
            }

            // The pattern check requires 1 ≤ quality ≤ 100.
            if (!int.TryParse(JpegQualityTextBox.Text, out int quality) || quality is < 1 or > 100)
            {
                error = "JPG 质量请输入 1～100 之间的整数。";
                return false;
            }

            System.Windows.Media.Color paddingColor;
            try
            {
                // ReadPaddingColor throws FormatException for text that is not a colour; that case
                // becomes the error below.
                paddingColor = ReadPaddingColor();
            }
            catch (FormatException)
            {
                error = "自定义补边颜色不是有效的 HEX 颜色。";
                return false;
            }

            string format = GetSelectedTag(OutputFormatComboBox);
            string extension = format switch
            {
                "jpg" => ".jpg",
                "bmp" => ".bmp",
                _ => ".png"
            };

            // A fully transparent colour (alpha 0) is accepted only with PNG output.
            if (paddingColor.A == 0 && extension != ".png")
            {
                error = "透明补边只能使用 PNG 输出。";
                return false;
            }

            settings = new BatchSettings(
                padding,
                targetRatio,
                outputWidth,
                outputHeight,
                paddingColor,
                quality,
                extension,
                AutoStraightenCheckBox.IsChecked == true);
            return true;
        }

        /// <summary>
        /// Locks the list and the add, clear and batch controls while running. After a run, the
        /// detect and save buttons come back only if an image or a plan still exists. Math.Max
        /// keeps the progress maximum positive, and the value is reset only when a run starts.
        /// </summary>
        private void SetBatchUiState(bool isRunning, int total)
        {
            AddImagesButton.IsEnabled = !isRunning;
            AddFolderButton.IsEnabled = !isRunning;
            ClearListButton.IsEnabled = !isRunning;
            ImageListBox.IsEnabled = !isRunning;
            AutoDetectButton.IsEnabled = !isRunning && _originalImage is not null;
            SaveCurrentButton.IsEnabled = !isRunning && _currentPlan is not null;
            BatchProcessButton.IsEnabled = !isRunning;
            CancelBatchButton.IsEnabled = isRunning;
            BatchProgressBar.Visibility = isRunning ? Visibility.Visible : Visibility.Collapsed;
            BatchProgressBar.Maximum = Math.Max(1, total);
            if (isRunning)
            {
                BatchProgressBar.Value = 0;
            }
        }

        /// <summary>
        /// Tries name_crop.ext first, then name_crop_2 through name_crop_9999, and throws
        /// IOException when all of them exist. For example, photo.jpg with PNG output gives
        /// photo_crop.png, or photo_crop_2.png if that file already exists.
        /// </summary>
        private static string CreateUniqueOutputPath(string outputFolder, string inputFileName, string extension)
        {
            string baseName = Path.GetFileNameWithoutExtension(inputFileName) + "_crop";
            string candidate = Path.Combine(outputFolder, baseName + extension);
            if (!File.Exists(candidate))
            {
                return candidate;
            }

            for (int index = 2; index <= 9999; index++)
            {
                candidate = Path.Combine(outputFolder, $"{baseName}_{index}{extension}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new IOException($"无法为 {inputFileName} 生成不重名的输出文件。");
        }

        /// <summary>
        /// Names the file after the finishing time, adds _2 through _999 on a collision, and throws
        /// IOException if even the last name exists. The elapsed time comes from the two wall-clock
        /// timestamps, clamped at zero, not from the stopwatch. The mode and the priority rule are
        /// read from the live state when the log is written, while everything else comes from the
        /// settings snapshot. The file is written in UTF-8 with a byte-order mark.
        /// </summary>
        private string WriteBatchLog(
            string outputDirectory,
            DateTime startedAt,
            DateTime finishedAt,
            bool cancelled,
            int succeeded,
            IReadOnlyCollection<string> failures,
            int processedCount,
            double totalInferenceSeconds,
            int inferenceCount,
            BatchSettings settings)
        {
            double elapsedSeconds = Math.Max(0, (finishedAt - startedAt).TotalSeconds);
            string baseName = $"ralnoto_处理日志_{finishedAt:yyyyMMdd_HHmmss}.txt";
            string path = Path.Combine(outputDirectory, baseName);
            for (int index = 2; File.Exists(path) && index <= 999; index++)
            {
                path = Path.Combine(outputDirectory, $"ralnoto_处理日志_{finishedAt:yyyyMMdd_HHmmss}_{index}.txt");
            }

            if (File.Exists(path))
            {
                throw new IOException("无法生成不重名的日志文件。");
            }

            StringBuilder log = new();
            log.AppendLine("ralnoto · 批量处理日志");
            log.AppendLine($"开始时间：{startedAt:yyyy-MM-dd HH:mm:ss}");
            log.AppendLine($"结束时间：{finishedAt:yyyy-MM-dd HH:mm:ss}");
            log.AppendLine($"处理状态：{(cancelled ? "用户取消" : "处理完成")}");
            log.AppendLine($"成功数量：{succeeded} 张");
            log.AppendLine($"失败数量：{failures.Count} 张");
            log.AppendLine($"实际总耗时：{FormatDuration(elapsedSeconds)}");
            log.AppendLine($"平均每张总耗时：{(processedCount > 0 ? FormatDuration(elapsedSeconds / processedCount) : "无")}");
            log.AppendLine($"平均 AI 识别耗时：{(inferenceCount > 0 ? (totalInferenceSeconds / inferenceCount).ToString("F2", CultureInfo.InvariantCulture) + " 秒/张" : "无")}");
            log.AppendLine();
            log.AppendLine("本次参数");
            log.AppendLine($"处理模式：{(_aiMode == "gpu" ? "高速模式" : "稳定模式")}");
            log.AppendLine($"自动摆正：{(settings.AutoStraighten ? "开启（仅纠正 1°～15°）" : "关闭")}");
            log.AppendLine($"优先规则：{(SizePriorityRadio.IsChecked == true ? "最终尺寸优先" : "裁切比例优先")}");
            log.AppendLine($"留白：{settings.Padding.ToString("0.##", CultureInfo.InvariantCulture)}%");
            log.AppendLine($"目标比例：{settings.TargetRatio?.ToString("0.######", CultureInfo.InvariantCulture) ?? "保持主体框与留白比例"}");
            log.AppendLine($"最终尺寸：{(settings.OutputWidth is int w && settings.OutputHeight is int h ? $"{w} × {h} px" : "不指定")}");
            log.AppendLine($"输出格式：{settings.Extension.TrimStart('.').ToUpperInvariant()}");
            log.AppendLine($"JPG 质量：{settings.JpegQuality}");
            log.AppendLine();
            log.AppendLine("说明：日志只记录数量、耗时和处理参数，不记录图片完整路径。原图未被覆盖。");
            File.WriteAllText(path, log.ToString(), new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Rounds to whole seconds and clamps negatives to zero. Under 60 it shows seconds only;
        /// otherwise minutes and the remaining seconds, so 125.4 becomes 2 minutes 5 seconds.
        /// </summary>
        private static string FormatDuration(double totalSeconds)
        {
            int seconds = Math.Max(0, (int)Math.Round(totalSeconds));
            if (seconds < 60)
            {
                return $"{seconds} 秒";
            }

            return $"{seconds / 60} 分 {seconds % 60} 秒";
        }

        /// <summary>
        /// The colour text comes from the custom box when the tag is "custom", and otherwise the
        /// tag itself is the colour string. ConvertFromString throws FormatException for unparsable
        /// text, which TryReadBatchSettings turns into an error. A non-Color result falls back to
        /// white.
        /// </summary>
        private System.Windows.Media.Color ReadPaddingColor()
        {
            string colorText = GetSelectedTag(PaddingColorComboBox) == "custom"
                ? CustomColorTextBox.Text
                : GetSelectedTag(PaddingColorComboBox);

            return System.Windows.Media.ColorConverter.ConvertFromString(colorText) is System.Windows.Media.Color color
                ? color
                : System.Windows.Media.Colors.White;
        }

        /// <summary>
        /// Both rectangles are hidden without an image or a box, and also while the host has no
        /// size yet, before the first layout pass. The crop rectangle is shown only while a valid
        /// plan exists.
        /// </summary>
        private void DrawOverlays()
        {
            if (_originalImage is null || _subjectBox is null || PreviewHost.ActualWidth <= 0 || PreviewHost.ActualHeight <= 0)
            {
                SubjectRectangle.Visibility = Visibility.Collapsed;
                CropRectangle.Visibility = Visibility.Collapsed;
                return;
            }

            Rect imageRect = GetDisplayedImageRect();

            SetRectangle(SubjectRectangle, PixelToDisplayRect(_subjectBox.Value, imageRect));
            SubjectRectangle.Visibility = Visibility.Visible;

            if (_currentPlan is not null)
            {
                SetRectangle(CropRectangle, PixelToDisplayRect(_currentPlan.CropBox, imageRect));
                CropRectangle.Visibility = Visibility.Visible;
            }
            else
            {
                CropRectangle.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Computes where a uniformly scaled, centred image sits inside the host. For example, a
        /// host of 800×600 (aspect 1.33) and an image of 4000×2000 (aspect 2.0) take the second
        /// branch: width 800, height 400, top offset 100.
        /// </summary>
        private Rect GetDisplayedImageRect()
        {
            if (_originalImage is null)
            {
                return Rect.Empty;
            }

            double hostWidth = PreviewHost.ActualWidth;
            double hostHeight = PreviewHost.ActualHeight;
            double imageAspect = (double)_originalImage.PixelWidth / _originalImage.PixelHeight;
            double hostAspect = hostWidth / hostHeight;

            if (hostAspect > imageAspect)
            {
                double width = hostHeight * imageAspect;
                return new Rect((hostWidth - width) / 2, 0, width, hostHeight);
            }

            double height = hostWidth / imageAspect;
            return new Rect(0, (hostHeight - height) / 2, hostWidth, height);
        }

        /// <summary>
        /// Subtracts the image offset and scales by source pixels per display unit. Continuing the
        /// 800×600 example, the scale is 5, so a display rectangle at (100, 150) of size 200×100
        /// becomes pixels (500, 250) of size 1000×500.
        /// </summary>
        private PixelRect DisplayToPixelRect(Rect display, Rect imageRect)
        {
            double scaleX = _originalImage!.PixelWidth / imageRect.Width;
            double scaleY = _originalImage.PixelHeight / imageRect.Height;

            return new PixelRect(
                (display.X - imageRect.X) * scaleX,
                (display.Y - imageRect.Y) * scaleY,
                display.Width * scaleX,
                display.Height * scaleY);
        }

        /// <summary>
        /// The exact inverse of DisplayToPixelRect, so a box drawn and converted back is redrawn in
        /// the same place.
        /// </summary>
        private Rect PixelToDisplayRect(PixelRect pixels, Rect imageRect)
        {
            double scaleX = imageRect.Width / _originalImage!.PixelWidth;
            double scaleY = imageRect.Height / _originalImage.PixelHeight;

            return new Rect(
                imageRect.X + pixels.X * scaleX,
                imageRect.Y + pixels.Y * scaleY,
                pixels.Width * scaleX,
                pixels.Height * scaleY);
        }

        /// <summary>
        /// The URL comes from the clicked element's Tag. It is opened only when it is absolute
        /// https and its host is one of two allowed hosts; anything else is refused with a warning.
        /// UseShellExecute hands the URL to the system's default handler, and any failure only
        /// shows a message.
        /// </summary>
        private void BrandLink_Click(object sender, RoutedEventArgs e)
        {
            string rawUrl = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;

            if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out Uri? uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || (!uri.Host.Equals("dortebex.example", StringComparison.OrdinalIgnoreCase)
                    && !uri.Host.Equals("partnersite.example", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("链接无效，已阻止打开。", "安全提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("暂时无法打开网页，请稍后重试。", "打开失败", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Builds the rectangle from two corners in any order. For example, (50, 80) and (20, 30)
        /// give x 20, y 30, width 30, height 50.
        /// </summary>
        private static Rect NormalizeRect(Point first, Point second)
        {
            double x = Math.Min(first.X, second.X);
            double y = Math.Min(first.Y, second.Y);
            double width = Math.Abs(second.X - first.X);
            double height = Math.Abs(second.Y - first.Y);

            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Clamps each coordinate separately, so a point outside the image is moved to the nearest
        /// edge.
        /// </summary>
        private static Point ClampPoint(Point point, Rect bounds)
        {
            return new Point(
                Math.Clamp(point.X, bounds.Left, bounds.Right),
                Math.Clamp(point.Y, bounds.Top, bounds.Bottom));
        }

        /// <summary>
        /// Negative sizes are raised to zero, because a negative value is not valid for Width or
        /// Height.
        /// </summary>
        private static void SetRectangle(System.Windows.Shapes.Shape shape, Rect rect)
        {
            Canvas.SetLeft(shape, rect.X);
            Canvas.SetTop(shape, rect.Y);
            shape.Width = Math.Max(0, rect.Width);
            shape.Height = Math.Max(0, rect.Height);
        }

        /// <summary>
        /// Returns an empty string when nothing is selected or the item has no tag, which matches
        /// none of the tags compared against.
        /// </summary>
        private static string GetSelectedTag(ComboBox comboBox)
        {
            return (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Tries the current culture first and the invariant culture second, so "1,5" under a
        /// comma-decimal culture and "1.5" under any culture both parse to 1.5.
        /// </summary>
        private static bool TryReadDouble(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
                   double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The count always reflects the whole list, not just the files added by the last action.
        /// </summary>
        private void UpdateCountAndStatus(string status)
        {
            CountTextBlock.Text = $"共 {ImageItems.Count} 张图片";
            StatusTextBlock.Text = status;
        }
    }
}
