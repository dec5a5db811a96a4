/*
 * Declares the two display modes: one tile at a time, or several tiles.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using ImageIO.Models;
using ImageViewer.Models;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Core;
using ImageViewer.UI;

namespace ImageViewer.UI;

public enum DisplayModes {
	SingleTile,
	MultiTile,
}
