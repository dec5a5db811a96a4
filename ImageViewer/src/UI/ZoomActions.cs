/*
 * Enumerates the zoom commands: a fit option, and fixed levels of 50, 100, 200, 400 and 800.
 */
using System.Collections.Immutable;
using System.Windows;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageViewer.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace ImageViewer.UI;

public enum ZoomActions {
	ZoomFit,
	Zoom50,
	Zoom100,
	Zoom200,
	Zoom400,
	Zoom800,
}
