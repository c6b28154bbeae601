/*
 * Backs the rig configuration tab. It holds geometry, correction-factor, traction-loss and surge
 * values as observable decimals, and works out which groups are visible from the selected rig type
 * through RigUiRules. Changing the selected type raises change notices for every derived flag,
 * reloads that type's images starting at the first one, and switches off collision on the linked
 * collision tab for Sfx or Pitch&Tilt. The Prev and Next commands step through the loaded images
 * and wrap around at either end. Actuators and Collision must be assigned from outside after
 * construction.
 */
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Config;

namespace Dashboard.ViewModels.Config;

/// <summary>The Rig tab: selecting a type reloads its images, updates which
/// groups are shown and switches collision off for Sfx and Pitch&amp;Tilt.</summary>
public partial class RigTabViewModel : ObservableObject
{
    public RigTabViewModel()
    {
        // Sets the backing field rather than the property, so OnSelectedRigTypeChanged does not
        // run during construction, while Collision is still null. That is why LoadImages is called
        // explicitly on the next line.
        _selectedRigType = RigTypes.Option(RigType.JALNERA_MK3);
        LoadImages();
    }

    public IReadOnlyList<RigTypeOption> RigTypeOptions => RigTypes.All;

    /// <summary>
    /// Both start null until assigned from outside; of the two, only Collision is null-checked in
    /// this class.
    /// </summary>
    public ActuatorTabViewModel Actuators { get; set; } = null!;
    public CollisionTabViewModel Collision { get; set; } = null!;

    [ObservableProperty] private bool _collisionLocked;
    [ObservableProperty] private bool _collisionLegacy;

    /// <summary>
    /// The derived getters below are computed on each read and have no fields of their own. Each
    /// needs its own NotifyPropertyChangedFor here, or the view will not refresh when the rig type
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowL3L4))]
    [NotifyPropertyChangedFor(nameof(ShowExtraGeometry))]
    [NotifyPropertyChangedFor(nameof(ShowTractionLoss))]
    [NotifyPropertyChangedFor(nameof(ShowSurge))]
    [NotifyPropertyChangedFor(nameof(IsSfxOrPt))]
    [NotifyPropertyChangedFor(nameof(KinematicsAdvancedEnabled))]
    [NotifyPropertyChangedFor(nameof(CollisionEnabled))]
    private RigTypeOption _selectedRigType;

    /// <summary>Cue vector / yaw-line group.</summary>
    public bool ShowL3L4 => RigUiRules.ShowL3L4(SelectedRigType.Value);
    /// <summary>Correction factors and extra geometry.</summary>
    public bool ShowExtraGeometry => RigUiRules.ShowExtraGeometry(SelectedRigType.Value);
    /// <summary>Traction Loss Correction group.</summary>
    public bool ShowTractionLoss => RigUiRules.ShowTractionLoss(SelectedRigType.Value);
    /// <summary>Dedicated-surge fields.</summary>
    public bool ShowSurge => RigUiRules.ShowSurge(SelectedRigType.Value);
    /// <summary>Sfx or Pitch&amp;Tilt rig type.</summary>
    public bool IsSfxOrPt => RigUiRules.IsSfxOrPt(SelectedRigType.Value);
    /// <summary>Advanced kinematics settings are disabled for Sfx and Pitch&amp;Tilt.</summary>
    public bool KinematicsAdvancedEnabled => !IsSfxOrPt;
    /// <summary>Collision configurations are disabled for Sfx and Pitch&amp;Tilt.</summary>
    public bool CollisionEnabled => !IsSfxOrPt;

    /// <summary>
    /// ShowRigDesigner has no attribute for this flag; OnRigDesignerFlagChanged raises its change
    /// notice by hand.
    /// </summary>
    [ObservableProperty] private bool _rigDesignerFlag;

    /// <summary>Rig Designer gate.</summary>
    public bool ShowRigDesigner => RigDesignerFlag;

    // Geometry -------------------------------------------------------------
    [ObservableProperty] private decimal _l1;
    [ObservableProperty] private decimal _l2;
    [ObservableProperty] private decimal _l3;
    [ObservableProperty] private decimal _l4;
    [ObservableProperty] private decimal _xyOrientation;

    // Correction factors ---------------------------------------------------
    [ObservableProperty] private decimal _corPitchFwd;
    [ObservableProperty] private decimal _corPitchUp;
    [ObservableProperty] private decimal _corRollSide;
    [ObservableProperty] private decimal _corRollUp;
    [ObservableProperty] private decimal _corYawSide;
    [ObservableProperty] private decimal _corYawFwd;

    // Traction-loss correction ---------------------------------------------
    [ObservableProperty] private decimal _tlSlidingAxis;
    [ObservableProperty] private decimal _tlFrontFixX;
    [ObservableProperty] private decimal _tlFrontFixY;
    [ObservableProperty] private decimal _tlFrontMovX;
    [ObservableProperty] private decimal _tlFrontMovY;
    [ObservableProperty] private decimal _tlRearFixX;
    [ObservableProperty] private decimal _tlRearFixY;
    [ObservableProperty] private decimal _tlRearMovX;
    [ObservableProperty] private decimal _tlRearMovY;

    // Dedicated surge ------------------------------------------------------
    [ObservableProperty] private decimal _surgeFixX;
    [ObservableProperty] private decimal _surgeFixY;
    [ObservableProperty] private decimal _surgeMovX;
    [ObservableProperty] private decimal _surgeMovY;

    // Rig images -----------------------------------------------------------
    [ObservableProperty] private Bitmap? _currentImage;
    [ObservableProperty] private string _imageIndexLabel = "";
    /// <summary>
    /// Replaced as a whole by LoadImages. While the list is non-empty, _imageIndex stays in range
    /// because every change either wraps with modulo or resets to zero.
    /// </summary>
    private IReadOnlyList<Bitmap> _images = new List<Bitmap>();
    private int _imageIndex;

    [RelayCommand]
    private void PrevImage()
    {
        if (_images.Count == 0) return;
        // Adding Count before the modulo keeps the result non-negative, because C# % keeps the
        // sign of the left operand. With 3 images, index 0 gives (0 - 1 + 3) % 3 = 2, which wraps
        // to the last image.
        _imageIndex = (_imageIndex - 1 + _images.Count) % _images.Count;
        ShowImage();
    }

    [RelayCommand]
    private void NextImage()
    {
        if (_images.Count == 0) return;
        // With 3 images, index 2 gives 3 % 3 = 0, which wraps to the first image.
        _imageIndex = (_imageIndex + 1) % _images.Count;
        ShowImage();
    }

    private void LoadImages()
    {
        _images = RigImages.Load(SelectedRigType.Value);
        // Resets to zero because the new type's list may be shorter than the old index.
        _imageIndex = 0;
        ShowImage();
    }

    private void ShowImage()
    {
        CurrentImage = _images.Count > 0 ? _images[_imageIndex] : null;
        // The label is one-based, so index 0 of 3 images shows "1 / 3". An empty list clears both
        // the image and the label.
        ImageIndexLabel = _images.Count > 0 ? $"{_imageIndex + 1} / {_images.Count}" : "";
    }

    partial void OnSelectedRigTypeChanged(RigTypeOption value)
    {
        // Runs after the new value has been stored, so LoadImages and IsSfxOrPt both see the newly
        // selected type.
        LoadImages();
        // Sfx/Pitch&Tilt: collision is switched off.
        if (IsSfxOrPt && Collision is not null) Collision.MasterEnable = false;
    }

    partial void OnRigDesignerFlagChanged(bool value)
        => OnPropertyChanged(nameof(ShowRigDesigner));
}
