/*
 * Declares the color lookup table choices and a viewer that owns a list of image displays, one of
 * which is selected.
 */
using System.Collections.Immutable;
using ImageIO.Services.ImageProviders;
using ImageViewer.Models;
using SoftwareCommon.Models.Core;

namespace ImageViewer.Models;

public enum ImageColorLUT {
	Red,
	Green,
	Blue,
	Cyan,
	Magenta,
	Yellow,
	White,
	WhiteWithSaturation,
}

public class ImageViewer : ModifiableObject {
	private ImageDisplay _selectedDisplay;
	private readonly List<ImageDisplay> _displays = new List<ImageDisplay>();

	/// <summary>
	/// CreateImageDisplay is virtual and is called here, so a subclass override runs before that
	/// subclass's constructor body.
	/// </summary>
	public ImageViewer() {
		AddNewDisplay();
		_selectedDisplay = _displays[0];
	}

	public ImageDisplay SelectedDisplay {
		get => GetProperty(ref _selectedDisplay);
	}

	public IImmutableList<ImageDisplay> Displays {
		get {
			lock (ObjectLock) {
				// Returns a copy taken under the lock.
				return _displays.ToImmutableArray();
			}
		}
	}

	public void SetAllDisplayProvider(IImageProvider imageProvider) {
		lock (ObjectLock) {
			foreach (var display in _displays) {
				// Each assignment resets that display's alternative providers unless the display
				// already shows this provider.
				display.ImageProvider = imageProvider;
			}
		}
	}

	private void AddNewDisplay() {
		lock (ObjectLock) {
			var newDisplay = CreateImageDisplay();
			newDisplay.SetOwner(this);
			_displays.Add(newDisplay);
			OnModified();
		}
	}

	protected virtual ImageDisplay CreateImageDisplay() {
		return new ImageDisplay();
	}
}
