/*
 * Holds one named position's crop settings as editable text: a center X/Y, a width and height in
 * pixels, a 1-based start plane and a plane count, all bounded by the image volume. The
 * constructor and Reset fill in defaults that cover the whole volume. Every validator returns null
 * while EnabledEdit is false. Width, height and plane count are checked against the center or
 * start plane they depend on. UpdateImageVolume lets the owner swap the volume and recheck the
 * current text without overwriting it.
 */
using System;
using System.Collections.Immutable;
using SoftwareCommon.Models.Math;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;

namespace CropStep.UI;

public class
    CropStepPositionSettingsViewModel :
    BaseEditionViewModel
{
    /// <summary>
    /// Size of the image in X, Y and Z. Every validator bounds its input by it, and
    /// UpdateImageVolume replaces it.
    /// </summary>
    private
        Vector3I _imageVolume;

    private
        bool _enabledEdit;

    private
        string _centerXEdit;

    private
        string _centerYEdit;

    private
        string _startPlaneEdit;

    private
        string _widthEdit;

    private
        string _heightEdit;

    private
        string _planeCountEdit;

    public
        CropStepPositionSettingsViewModel(
            string name,
            Vector3I imageVolume) : base(null)
    {
        Name = name;
        _imageVolume = imageVolume;
        // Defaults center the crop using integer division, so X = 101 gives center 50, and size it
        // to the full volume. The fields are assigned directly here, before any property is
        // registered.
        _centerXEdit =
            (_imageVolume.X / 2).ToString();
        _centerYEdit =
            (_imageVolume.Y / 2).ToString();
        _startPlaneEdit = "1";
        _widthEdit =
            _imageVolume.X.ToString();
        _heightEdit = _imageVolume.Y.ToString();
        _planeCountEdit =
            _imageVolume.Z.ToString();

        // EnabledEdit has no validator of its own. The listed names are all the properties whose
        // validators read it.
        RegisterProperty(
            nameof(EnabledEdit),
            null, [
                nameof(CenterXEdit),
                nameof(CenterYEdit),
                nameof(
                    StartPlaneEdit),
                nameof(
                    WidthEdit),
                nameof(
                    HeightEdit),
                nameof(
                    PlaneCountEdit)
            ]);

        // Each list names the property whose validator reads this one: WidthEdit's bound comes
        // from CenterXEdit, HeightEdit's from CenterYEdit and PlaneCountEdit's from
        // StartPlaneEdit.
        RegisterProperty(nameof(CenterXEdit),
            ValidateCenterXEdit,
            [nameof(WidthEdit)]);
        RegisterProperty(nameof(CenterYEdit),
            ValidateCenterYEdit,
            [nameof(HeightEdit)]);
        RegisterProperty(nameof(StartPlaneEdit),
            ValidateStartPlaneEdit,
            [
                nameof(
                    PlaneCountEdit)
            ]);
        RegisterProperty(nameof(WidthEdit),
            ValidateWidthEdit);
        RegisterProperty(nameof(HeightEdit),
            ValidateHeightEdit);
        RegisterProperty(nameof(PlaneCountEdit),
            ValidatePlaneCountEdit);

        ResetCommand =
            new ViewModelCommand(Reset);
    }

    public string Name { get; }

    public bool EnabledEdit
    {
        get => _enabledEdit;
        set
        {
            // Each setter skips SetEditionProperty when the text is unchanged.
            if (value == _enabledEdit)
                return;
            SetEditionProperty(nameof(
                EnabledEdit), ref _enabledEdit,
                value);
        }
    }

    public string CenterXEdit
    {
        get => _centerXEdit;
        set
        {
            if (value == _centerXEdit)
                return;
            SetEditionProperty(
                nameof(CenterXEdit),
                ref _centerXEdit, value);
        }
    }

    public string CenterYEdit
    {
        get => _centerYEdit;
        set
        {
            if (value == _centerYEdit)
                return;
            SetEditionProperty(
                nameof(CenterYEdit),
                ref _centerYEdit, value);
        }
    }

    public string StartPlaneEdit
    {
        get => _startPlaneEdit;
        set
        {
            if (value == _startPlaneEdit)
                return;
            SetEditionProperty(
                nameof(StartPlaneEdit),
                ref _startPlaneEdit, value);
        }
    }

    public string WidthEdit
    {
        get => _widthEdit;
        set
        {
            if (value == _widthEdit)
                return;
            SetEditionProperty(nameof(WidthEdit),
                ref _widthEdit, value);
        }
    }

    public string HeightEdit
    {
        get => _heightEdit;
        set
        {
            if (value == _heightEdit)
                return;
            SetEditionProperty(nameof(HeightEdit),
                ref _heightEdit, value);
        }
    }

    public string PlaneCountEdit
    {
        get => _planeCountEdit;
        set
        {
            if (value == _planeCountEdit)
                return;
            SetEditionProperty(
                nameof(PlaneCountEdit),
                ref _planeCountEdit, value);
        }
    }

    public
        ViewModelCommand
        ResetCommand { get; }

    /// <summary>
    /// Replaces the volume and reruns all six validators against the new bounds. None of the text
    /// fields are assigned here, so the user's entries stay as they are.
    /// </summary>
    internal void UpdateImageVolume(
        Vector3I imageVolume)
    {
        _imageVolume = imageVolume;
        ValidateProperty(nameof(CenterXEdit));
        ValidateProperty(nameof(CenterYEdit));
        ValidateProperty(nameof(StartPlaneEdit));
        ValidateProperty(nameof(WidthEdit));
        ValidateProperty(nameof(HeightEdit));
        ValidateProperty(
            nameof(PlaneCountEdit));
    }

    private
        void Reset()
    {
        // Assigns through the property setters rather than the fields, so each changed value
        // passes through SetEditionProperty. Values already equal to the default are stopped by
        // the setters' equality guard.
        CenterXEdit =
            (_imageVolume.X / 2).ToString();
        CenterYEdit =
            (_imageVolume.Y / 2).ToString();
        StartPlaneEdit = "1";
        WidthEdit =
            _imageVolume.X.ToString();
        HeightEdit =
            _imageVolume.Y.ToString();
        PlaneCountEdit =
            _imageVolume.Z.ToString();
    }

    private
        string?
        ValidateCenterXEdit()
    {
        // Centers range from 0 to X - 1 pixels, so X = 100 allows 0 through 99.
        return
            !EnabledEdit
                ? null
                : Number
                    .ValidateArithmetic(
                        CenterXEdit, "px", 0, 0,
                        _imageVolume.X - 1);
    }

    private
        string?
        ValidateCenterYEdit()
    {
        return
            !EnabledEdit
                ? null
                : Number
                    .ValidateArithmetic(
                        CenterYEdit, "px", 0, 0,
                        _imageVolume.Y - 1);
    }

    private
        string?
        ValidateStartPlaneEdit()
    {
        if (!EnabledEdit)
            return null;
        // The start plane is 1-based, so it ranges from 1 to Z inclusive.
        return
            Number
                .ValidateArithmetic(
                    StartPlaneEdit, " plane", 0,
                    1,
                    _imageVolume.Z);
    }

    private
        string?
        ValidateWidthEdit()
    {
        if (!EnabledEdit)
            return null;

        // The width bound is computed from the center, so an invalid center is reported here
        // instead of being parsed.
        if (ValidateCenterXEdit() != null)
            return "Invalid center X coordinate.";

        var centerX = Number
            .ParseIntArithmetic(CenterXEdit);
        // The width is limited by the room on each side of the center. With X = 100, center 10
        // gives min(21, 180) = 21, and center 60 gives min(121, 80) = 80.
        var maxWidth =
            Math.Min(centerX * 2 + 1,
                (_imageVolume.X - centerX) * 2);
        return
            Number
                .ValidateArithmetic(
                    WidthEdit, "px", 0,
                    1, maxWidth);
    }

    private
        string?
        ValidateHeightEdit()
    {
        if (!EnabledEdit)
            return null;

        if (ValidateCenterYEdit() != null)
            return "Invalid center Y coordinate.";

        var centerY = Number
            .ParseIntArithmetic(CenterYEdit);
        // Same bound as the width, along Y. With Y = 64 and center 32 the bound is min(65, 64) =
        // 64.
        var maxHeight =
            Math.Min(centerY * 2 + 1,
                (_imageVolume.Y - centerY) *
                2);
        return
            Number
                .ValidateArithmetic(
                    HeightEdit, "px", 0,
                    1, maxHeight);
    }

    private
        string?
        ValidatePlaneCountEdit()
    {
        if (!EnabledEdit)
            return null;

        // The plane count bound is computed from the start plane, so an invalid start plane is
        // reported first.
        if (ValidateStartPlaneEdit() !=
            null)
            return "Invalid start plane.";

        var startPlane = Number
            .ParseIntArithmetic(StartPlaneEdit);
        // Counts the planes from the start plane to the last one. With Z = 50 and start 11 the
        // bound is 50 - 10 = 40, which covers planes 11 to 50.
        var maxPlaneCount =
            _imageVolume.Z - (startPlane -
                              1);
        return
            Number
                .ValidateArithmetic(
                    PlaneCountEdit,
                    " planes", 0, 1,
                    maxPlaneCount);
    }
}
