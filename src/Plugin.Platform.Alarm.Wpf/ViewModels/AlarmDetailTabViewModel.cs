/*
 * Presents one alarm inside the detail dialog. Most text is forwarded from an AlarmItemViewModel,
 * and the tab adds a localized source line, a stop notice when isBlockingStop is set, and a
 * preview image. The image is loaded once, in the constructor, from the path in the alarm payload,
 * so later changes to that path are not picked up.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Alarm.Wpf.ViewModels;

public sealed class AlarmDetailTabViewModel : ObservableObject
{
    private ImageSource? _imageSource;

    public AlarmDetailTabViewModel(AlarmItemViewModel alarm, bool isBlockingStop = false)
    {
        Alarm = alarm ?? throw new ArgumentNullException(nameof(alarm));
        IsBlockingStop = isBlockingStop;
        LoadImage();
    }

    public AlarmItemViewModel Alarm { get; }
    public bool IsBlockingStop { get; }
    public bool HasNotice => IsBlockingStop;
    public string Notice => SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.BlockingStopNotice", "整机已停机，当前脚本已中断，请在排除故障后复位。");

    public string AlarmId => Alarm.AlarmId;
    public string LevelText => Alarm.LevelText;
    public string Category => Alarm.Category;
    public string Message => Alarm.Message;
    public string RecoverySuggestion => Alarm.RecoverySuggestion;
    public string OccurredTimeText => Alarm.OccurredTimeText;
    public string ClearedTimeText => Alarm.ClearedTimeText;
    public string DurationText => Alarm.DurationText;
    public string SourceText => string.Format(SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.DetailSourceFormat", "来源: {0}"), Alarm.SourceText);
    public string StateText => Alarm.StateText;
    public string ImagePath => Alarm.ImagePath;
    public bool HasImage => Alarm.HasImage;
    public ImageSource? ImageSource
    {
        get => _imageSource;
        private set => SetProperty(ref _imageSource, value);
    }

    private void LoadImage()
    {
        if (!HasImage) return;
        try
        {
            var path = ImagePath;
            // Relative paths are resolved against the application's base directory.
            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, path);
            }

            // A missing file, like any exception below, leaves ImageSource null, so the view shows
            // no picture instead of failing.
            if (!File.Exists(path))
            {
                return;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards. Freeze makes the bitmap read-only and usable from other threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            ImageSource = bitmap;
        }
        catch (Exception)
        {
        }
    }
}
