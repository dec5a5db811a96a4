using PelneNex.Writing;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace PelneNex.Extensions
{
	/// <summary>
	/// Marker information for <see cref="WriterSeries"/> and <see cref="WriterViewer"/>.
	/// </summary>
	public class Marker
	{
		/// <summary>
		/// Sanity limit for text lengths, extra counts and group numbers.
		/// </summary>
		private const int LIMIT = 1000;
		/// <summary>
		/// Group of channels belonging to this marker.
		/// </summary>
		public int Group;
		/// <summary>
		/// List of one or more marker identifiers, such as Gene Symbol.
		/// </summary>
		public string? MarkerId;
		/// <summary>
		/// List of one or more marker keywords, such as Gene Name.
		/// </summary>
		public string? MarkerName;
		/// <summary>
		/// Optional short code for keyword, such as xUBI.
		/// </summary>
		public string? MarkerCode;
		/// <summary>
		/// The color of this channel in 8-bit hexadecimal RGB or ARGB format, with optional leading character such as #.
		/// Case insensitive. Examples: "7F8800" or "#00FF99FF" or "FF0000AF"
		/// </summary>
		public string? MarkerColor;
		/// <summary>
		/// Database identifier of dye.
		/// </summary>
		public string? DyeId;
		/// <summary>
		/// Keyword name or code for sample dye tag.
		/// </summary>
		public string? DyeName;
		/// <summary>
		/// Gene accession number or species-gene identifier.
		/// </summary>
		public string? TargetId;
		/// <summary>
		/// Common name for gene species and subtype.
		/// </summary>
		public string? TargetName;
		/// <summary>
		/// Optional short code or symbol for common gene.
		/// </summary>
		public string? TargetCode;
		/// <summary>
		/// Optional extra marker properties, each a JSON name-value pair that is appended as is.
		/// </summary>
		public string[] Extras = System.Array.Empty<string>();

		/// <summary>
		/// Major version 1. Increments on breaking API changes.
		/// </summary>
		public const int MAJOR_VERSION = 1;
		/// <summary>
		/// Minor version 0. Increments on non-breaking API changes.
		/// </summary>
		public const int MINOR_VERSION = 0;

		/// <summary>
		/// Tests if any marker information is defined for this channel.
		/// </summary>
		public bool IsValid => (IsOk(MarkerName) || IsOk(MarkerCode)) && Extras.Length < LIMIT;

		/// <summary>
		/// Appends marker information in JSON format to the series extras if it is available.
		/// </summary>
		public void Extend(ref WriterSeries series)
		{
			// Nothing is written unless a marker name or code is usable and there are fewer than
			// 1000 extras, so the series is left unchanged otherwise.
			if (!IsValid) return;
			StringBuilder sb = new StringBuilder("\"marker\": {")
				.Append($" \"{Keys.Group}\": {Group.ToString(CultureInfo.InvariantCulture)},");
			// Each property is appended with a trailing comma, or as nothing when null, empty or
			// 1000 characters or longer; values are inserted with JSON string escaping.
			AppendProperty(Keys.MarkerId, MarkerId);
			AppendProperty(Keys.MarkerName, MarkerName);
			AppendProperty(Keys.MarkerCode, MarkerCode);
			AppendProperty(Keys.MarkerColor, MarkerColor);
			AppendProperty(Keys.DyeId, DyeId);
			AppendProperty(Keys.DyeName, DyeName);
			AppendProperty(Keys.TargetId, TargetId);
			AppendProperty(Keys.TargetName, TargetName);
			AppendProperty(Keys.TargetCode, TargetCode);
			// Extras are raw JSON name-value pairs; empty or over-long ones are dropped, the rest
			// get the same trailing comma as the named properties.
			foreach (string extra in Extras.Where(i => IsOk(i)))
				sb.Append(' ').Append(extra).Append(',');
			// The last character is always a comma here, because group is always written, so
			// replacing it with a brace closes the object without a dangling comma.
			sb[^1] = '}';
			string markerInfo = sb.ToString();
			// A null extras array is treated as empty; the marker object is added after any
			// existing entries.
			series.Extras = (series.Extras ?? System.Array.Empty<string>()).Append(markerInfo).ToArray();

			// Conditionally appends the property if its value is usable.
			void AppendProperty(string key, string? value) => sb.Append(IsOk(value) ? $" \"{key}\": \"{JsonEncodedText.Encode(value!)}\"," : "");
		}

		/// <summary>
		/// Appends marker channel group definitions to the viewer extras if markers match the viewer channels.
		/// </summary>
		/// <param name="groupNames">Optional group names array. If null, automatic naming occurs. Length must match.</param>
		/// <param name="groupComments">Optional group comments array. If null or empty, omitted. Length must match.</param>
		public static void Extend(ref WriterViewer viewer, Marker[]? markers, string[]? groupNames = null, string[]? groupComments = null)
		{
			// Markers map one-to-one onto viewer channels by index, so a count mismatch writes
			// nothing.
			if (markers == null || markers.Length == 0 || markers.Length != viewer.Channels.Length) return;
			int[] markerGroup = markers.Select(i => i.Group).ToArray()!;

			// If any supplied name is unusable, every name is replaced and groups are renumbered,
			// so given names never mix with automatic ones.
			if (groupNames == null || groupNames.Any(i => !IsOk(i)))
			{
				// Groups outside 0..999 are left out, so their markers map to -1 below and land in
				// no channel group; groups 5, 2, 5 become distinct [2, 5].
				int[] distinct = markerGroup.Distinct().Where(i => i >= 0 && i < LIMIT).Order().ToArray();
				groupNames = new string[distinct.Length];
				for (int i = 0; i < distinct.Length; i++)
					groupNames[i] = $"Group {i + 1}";
				// Each group number becomes its index in the sorted list: groups 5, 2, 5 become 1,
				// 0, 1, named "Group 2", "Group 1", "Group 2".
				for (int i = 0; i < markerGroup.Length; i++)
					markerGroup[i] = System.Array.IndexOf(distinct, markerGroup[i]);
			}
			// An empty name list, such as when every group is out of range, writes nothing.
			if (groupNames.Length == 0) return;
			// Comments of the wrong length are dropped entirely rather than matched partly by
			// index.
			if (groupComments != null && groupComments.Length != groupNames.Length) groupComments = null;

			MemoryStream stream = new();
			// With validation skipped the writer accepts a property name on the top-level array,
			// giving a fragment meant to be embedded in a larger object.
			using (Utf8JsonWriter js = new(stream, new() { Indented = true, SkipValidation = true }))
			{
				js.WriteStartArray("channel group definitions");
				js.WriteStartObject();
				js.WriteString("name", "Markers");
				js.WriteStartArray("channel groups");
				for (int i = 0; i < groupNames.Length; i++)
				{
					js.WriteStartObject();
					js.WriteString("name", groupNames[i]);
					if (IsOk(groupComments?[i]))
						js.WriteString("comment", groupComments![i]);
					js.WriteStartArray("channels");
					// Channel j joins group i when its marker group equals i; with supplied names,
					// group numbers are used directly as name indices.
					foreach (int j in Enumerable.Range(0, markerGroup.Length).Where(j => markerGroup[j] == i))
						js.WriteNumberValue(j);
					js.WriteEndArray();
					js.WriteEndObject();
				}
				js.WriteEndArray();
				js.WriteEndObject();
				js.WriteEndArray();
			}
			string customData = Encoding.UTF8.GetString(stream.ToArray());
			viewer.Extras = (viewer.Extras ?? System.Array.Empty<string>()).Append(customData).ToArray();
		}

		/// <summary>
		/// Keep strict, don't accept disallowed or unexpected content in JSON document.
		/// </summary>
		private static class Keys
		{
			public const string Marker = "marker";
			public const string Group = "group";
			public const string MarkerId = "marker id";
			public const string MarkerName = "marker name";
			public const string MarkerCode = "marker code";
			public const string MarkerColor = "marker color";
			public const string DyeId = "dye id";
			public const string DyeName = "dye name";
			public const string TargetId = "target id";
			public const string TargetName = "target name";
			public const string TargetCode = "target code";
			public const string Comment = "comment";
			public const string ChannelGroups = "channel groups";
			public const string ChannelGroupDefinitions = "channel group definitions";
		}

		private static bool IsOk(string? textValue) => !string.IsNullOrEmpty(textValue) && textValue.Length < LIMIT;
	}
}
