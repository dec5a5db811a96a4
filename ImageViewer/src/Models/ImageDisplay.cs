/*
 * Models one image display as a stack of image providers plus a cache of per-channel display
 * settings. Index 0 holds the source provider, and each alternative provider built from the one
 * below is appended with an identifier, and optionally with the function that built it, so that
 * layer can be recomputed when a lower layer is replaced. The top of the stack is the provider
 * being shown. Every mutation takes ObjectLock, and because a C# lock is reentrant, the methods
 * can call each other and the locked setters while holding it.
 */
using ImageViewer.Models;
using SoftwareCommon.Models.Core;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using System.Collections.Immutable;

namespace ImageViewer.Models {
	public class ImageDisplay : ModifiableObject {
		public static readonly DatasetPosition DefaultDatasetPosition = new DatasetPosition(
			TimePoint: 1,
			SettingsProfile: "",
			Position: "",
			TileId: (1,1),
			Plane: 1,
			View: 1,
			Channel: null
		) {
		};

		/// <summary>
		/// Keyed by the settings string and the channel name, so the same channel can keep
		/// different values under different settings.
		/// </summary>
		private readonly Dictionary<(string Settings, string ChannelName), ChannelDisplaySettings> _channelDisplaySettingsCache = new();

		private DatasetPosition _datasetPosition = DefaultDatasetPosition;
		private IImmutableList<IImageProvider> _imageProvidersHierarchy = ImmutableList<IImageProvider>.Empty;
		/// <summary>
		/// Holds one identifier per alternative layer: identifier i-1 belongs to hierarchy entry i,
		/// so the methods here keep this list one shorter than a non-empty hierarchy.
		/// </summary>
		private IImmutableList<string> _alternativeProviderIdentifiers = ImmutableList<string>.Empty;
		/// <summary>
		/// Only layers appended through a function get an entry here, keyed by identifier.
		/// </summary>
		private IImmutableDictionary<string, Func<IImageProvider, IImageProvider>> _alternativeProviderFunctions = ImmutableDictionary<string, Func<IImageProvider, IImageProvider>>.Empty;

		public IImageProvider? ImageProvider {
			get {
				lock (ObjectLock) {
					return _imageProvidersHierarchy.Count == 0 ? null : _imageProvidersHierarchy[^1];
				}
			}
			set {
				// Assigning the provider that is already on top changes nothing, so the
				// alternative layers stay in place.
				if (ImageProvider == value) return;
				// Any other assignment makes the value the sole source entry and drops every
				// alternative layer along with its identifier and function.
				ImageProvidersHierarchy = ImmutableList.Create(value!); // this should clear the alternative providers.
				AlternativeProviderIdentifiers = AlternativeProviderIdentifiers.Clear();
				AlternativeProviderFunctions = AlternativeProviderFunctions.Clear();
			}
		}

		/// <summary>
		///  The bottom-most image provider in the hierarchy.
		/// </summary>
		public IImageProvider? SourceImageProvider {
			get {
				lock (ObjectLock) {
					return _imageProvidersHierarchy.Count == 0 ? null : _imageProvidersHierarchy[0];
				}
			}
		}

		public IImmutableList<IImageProvider> ImageProvidersHierarchy {
			get => GetProperty(ref _imageProvidersHierarchy);
			private set => SetProperty(ref _imageProvidersHierarchy, value);
		}

		/// <summary>
		/// The identifiers of the alternative providers in the order they are applied to the source provider, from the bottom to the top of the hierarchy.
		/// </summary>
		public IImmutableList<string> AlternativeProviderIdentifiers {
			get => GetProperty(ref _alternativeProviderIdentifiers);
			private set => SetProperty(ref _alternativeProviderIdentifiers, value);
		}

		public IImmutableDictionary<string, Func<IImageProvider, IImageProvider>> AlternativeProviderFunctions {
			get => GetProperty(ref _alternativeProviderFunctions);
			private set => SetProperty(ref _alternativeProviderFunctions, value);
		}

		public DatasetPosition DatasetPosition {
			get => GetProperty(ref _datasetPosition);
			set => SetProperty(ref _datasetPosition, value);
		}

		public void SetAlternativeProvider(IImageProvider provider, string? identifier) {
			lock (ObjectLock) {
				if (identifier == null) ImageProvider = provider;
				else {
					ImageProvider = SourceImageProvider;
					AppendAlternativeProvider(provider, identifier);
				}
			}
		}

		/// <summary>
		/// Set a provider that is based on the current displayed provider.
		/// </summary>
		public void AppendAlternativeProvider(IImageProvider provider, string identifier) {
			lock (ObjectLock) {
				ImageProvidersHierarchy = ImageProvidersHierarchy.Add(provider);
				AlternativeProviderIdentifiers = AlternativeProviderIdentifiers.Add(identifier);
				OnModified();
			}
		}

		public void AppendAlternativeProvider(string identifier, Func<IImageProvider, IImageProvider> providerFunc) {
			lock (ObjectLock) {
				// The function is applied to the current top, so successive layers build on each
				// other in order.
				var currentProvider = ImageProvider!;
				var newProvider = providerFunc(currentProvider);
				// A function that yields null leaves the stack unchanged and is not recorded.
				if (newProvider == null)
					return;

				AppendAlternativeProvider(newProvider, identifier);
				// Stored so ReplaceAlternativeProvider can rerun it on a new base; a repeated
				// identifier overwrites the earlier function.
				AlternativeProviderFunctions = AlternativeProviderFunctions.SetItem(identifier, providerFunc);
			}
		}

		/// <summary>
		/// Revert back to a provider in the cached one. Replace it with the new one.
		/// </summary>
		public void ReplaceAlternativeProvider(IImageProvider provider, string identifier) {
			lock (ObjectLock) {
				// Snapshots are taken first because resetting to the source below replaces all
				// three collections.
				var providers = ImageProvidersHierarchy;
				var identifiers = AlternativeProviderIdentifiers;
				var funcs = AlternativeProviderFunctions;

				ImageProvider = SourceImageProvider;
				var found = false;
				// Rebuilds the stack layer by layer. The matching identifier gets the new
				// provider, layers with a stored function are recomputed on the new base, and
				// other layers are re-added unchanged until the replaced layer has been passed,
				// after which the rebuild stops. Example: [S, A, B] with identifiers a and b;
				// replacing a with A2 gives [S, A2, f(A2)] if b has a function, else [S, A2].
				for (var i = 1; i < providers.Count; i++) {
					var alternativeIdentifier = identifiers[i - 1];
					if (alternativeIdentifier == identifier) {
						AppendAlternativeProvider(provider, identifier);
						found = true;
						continue;
					}

					if (funcs.TryGetValue(alternativeIdentifier, out var func)) {
						AppendAlternativeProvider(alternativeIdentifier, func);
						continue;
					}

					if (found)
						return;
					AppendAlternativeProvider(providers[i], alternativeIdentifier);
				}
			}
		}

		/// <summary>
		/// Switch back to the last alternative provider. Remove the current provider.
		/// </summary>
		public void RemoveLastAlternativeProvider() {
			lock (ObjectLock) {
				// The source entry is never removed.
				if (ImageProvidersHierarchy.Count <= 1)
					return;
				ImageProvidersHierarchy = ImageProvidersHierarchy.RemoveAt(ImageProvidersHierarchy.Count - 1);
				// The function is looked up by the last identifier, so it has to be removed before
				// that identifier is dropped.
				AlternativeProviderFunctions = AlternativeProviderFunctions.Remove(AlternativeProviderIdentifiers[^1]);
				AlternativeProviderIdentifiers = AlternativeProviderIdentifiers.RemoveAt(AlternativeProviderIdentifiers.Count - 1);
				OnModified();
			}
		}

		// key is settings, channelName
		public ChannelDisplaySettings? GetChannelDisplaySettingsFromCache(string settings, string channelName) {
			lock (ObjectLock) {
				return _channelDisplaySettingsCache.GetValueOrDefault((settings, channelName));
			}
		}

		// key is settings, channelName
		public IImmutableDictionary<(string Settings, string ChannelName), ChannelDisplaySettings> GetChannelDisplaySettingsCache() {
			lock (ObjectLock) {
				// Returns a copy that later updates do not change; it is the form
				// RestoreChannelDisplaySettingsCache accepts.
				return _channelDisplaySettingsCache.ToImmutableDictionary();
			}
		}

		public void UpdateChannelDisplaySettingsInCache(string settings, ChannelDisplaySettings displaySettings) {
			lock (ObjectLock) {
				// The channel part of the key comes from the settings' own Name, so an earlier
				// entry with the same settings string and name is overwritten.
				_channelDisplaySettingsCache[(settings, displaySettings.Name)] = displaySettings;
				OnModified();
			}
		}

		public void ResetChannelDisplaySettingsCache() {
			lock (ObjectLock) {
				_channelDisplaySettingsCache.Clear();
				OnModified();
			}
		}

		public void ResetChannelColorCache() {
			lock (ObjectLock) {
				// The keys are copied to a list because assigning into the dictionary while
				// enumerating its live key collection would throw.
				foreach (var key in _channelDisplaySettingsCache.Keys.ToList()) {
					_channelDisplaySettingsCache[key] = _channelDisplaySettingsCache[key] with { ColorLUT = null };
				}
				OnModified();
			}
		}

		public void RestoreChannelDisplaySettingsCache(IImmutableDictionary<(string Settings, string ChannelName), ChannelDisplaySettings> cache) {
			lock (ObjectLock) {
				// Replaces the whole cache rather than merging into it.
				_channelDisplaySettingsCache.Clear();
				foreach (var pair in cache) {
					_channelDisplaySettingsCache[pair.Key] = pair.Value;
				}
				OnModified();
			}
		}
	}
}
