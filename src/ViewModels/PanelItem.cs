/*
 * View model for one screen card. The constructor copies fixed facts from a PanelSnapshot, and the
 * item then holds an editable level and inclusion flag. It shows the real brightness that
 * BrightnessMix derives from the rounded level and, while the screen is included, the last group
 * share. Each change to Level or Included refreshes that text and raises LevelEdited or
 * InclusionEdited. SetLevelSilent is the exception: it changes the level without raising the
 * event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using XtremLight.Models;
using XtremLight.Services;

namespace XtremLight.ViewModels;

public sealed partial class PanelItem : ObservableObject
{
    /// <summary>
    /// True only while SetLevelSilent runs, so the change handlers skip their events during that
    /// time.
    /// </summary>
    private bool _silent;
    [ObservableProperty] private double _level;
    [ObservableProperty] private string _levelText;
    [ObservableProperty] private bool _included;
    /// <summary>
    /// Last group share received. It is kept while the screen is excluded but not used then, since
    /// RealLevel uses 100 instead.
    /// </summary>
    private int _requestedGroup = 100;
    [ObservableProperty] private string _effectiveText = "Réel 0 %";

    internal PanelItem(PanelSnapshot snapshot, string nickname, bool included, int level)
    {
        Id = snapshot.Id;
        HardwareName = snapshot.HardwareName;
        IsInternal = snapshot.IsInternal;
        IsPrimary = snapshot.IsPrimary;
        CanUseHardware = snapshot.HardwareAvailable;
        Bounds = snapshot.Bounds;
        Nickname = nickname;
        _included = included;
        // Writing the backing fields bypasses the generated change handlers, so no events fire
        // during construction. This is why RefreshEffective is called explicitly.
        _level = level;
        _levelText = $"{level} %";
        RefreshEffective();
    }

    /// <summary>
    /// E.g. included, group 60, level 49.6 → 60 × 50 / 100 = 30. The same level when excluded gives
    /// 50.
    /// </summary>
    public double RealLevel => BrightnessMix.Combine(Included ? _requestedGroup : 100, (int)System.Math.Round(Level));

    public void ApplyShare(int groupPercent)
    {
        // Only the text is refreshed; no edit event is raised.
        _requestedGroup = System.Math.Clamp(groupPercent, 0, 100);
        RefreshEffective();
    }
    public string Id { get; }
    public string HardwareName { get; }
    public bool IsInternal { get; }
    public bool IsPrimary { get; }
    public bool CanUseHardware { get; }
    public PixelRect Bounds { get; }
    public string Nickname { get; private set; }
    /// <summary>
    /// A blank nickname makes the hardware name the title. Detail then shows the kind label so the
    /// name is not repeated.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Nickname) ? HardwareName : Nickname;
    public string Detail => string.IsNullOrWhiteSpace(Nickname) ? KindLabel : HardwareName;
    public Microsoft.UI.Xaml.Media.Brush CardBackground => IsPrimary ? PrimaryCard : IdleCard;
    public Microsoft.UI.Xaml.Media.Brush CardForeground => IsPrimary ? PrimaryInk : IdleInk;
    public Microsoft.UI.Xaml.Media.Brush SliderLane => IsPrimary ? PrimaryLane : ClearLane;
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush PrimaryCard = new(Windows.UI.Color.FromArgb(255, 0x3D, 0xC4, 0xC9));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush IdleCard = new(Windows.UI.Color.FromArgb(255, 0x2D, 0x2D, 0x30));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush PrimaryInk = new(Windows.UI.Color.FromArgb(255, 0x10, 0x22, 0x26));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush IdleInk = new(Windows.UI.Color.FromArgb(255, 0xFF, 0xFF, 0xFF));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush PrimaryLane = new(Windows.UI.Color.FromArgb(255, 0x08, 0x34, 0x38));
    /// <summary>
    /// Fully transparent, so non-primary cards show no lane color.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ClearLane = new(Windows.UI.Color.FromArgb(0, 0x00, 0x00, 0x00));
    public string KindLabel
    {
        get
        {
            var label = IsInternal ? "Écran intégré" : "Écran externe";
            if (IsPrimary)
            {
                label = "Principal · " + label;
            }
            if (!CanUseHardware)
            {
                label += " · matériel indisponible";
            }
            return label;
        }
    }

    public event System.Action<PanelItem> LevelEdited;
    public event System.Action<PanelItem> InclusionEdited;

    public void SetLevelSilent(int level)
    {
        _silent = true;
        Level = level;
        _silent = false;
    }

    public void SetNickname(string nickname)
    {
        // Title and Detail are computed properties, so they need manual change notices. The
        // nickname must not be null, because Trim is called on it.
        Nickname = nickname.Trim();
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Detail));
    }

    partial void OnLevelChanged(double value)
    {
        // E.g. 42.6 shows as "43 %".
        LevelText = $"{(int)System.Math.Round(value)} %";
        RefreshEffective();
        if (!_silent)
        {
            LevelEdited?.Invoke(this);
        }
    }

    partial void OnIncludedChanged(bool value)
    {
        RefreshEffective();
        if (!_silent)
        {
            InclusionEdited?.Invoke(this);
        }
    }

    private void RefreshEffective()
    {
        // E.g. "Réel 37,5 %".
        EffectiveText = "Réel " + BrightnessMix.Format(RealLevel);
    }
}
