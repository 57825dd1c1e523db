/*
 * Holds an immutable record of what changed between two playback observations: content start or
 * stop, ad phase start or end, the video id before and after, and an optional override reason.
 * YoutubeVideoChanged and Any are not stored; they are computed from the seven stored fields on
 * each read. Equality, hashing and deconstruction cover only those seven fields. ToString builds
 * its text from labels taken from the app's string table.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Playlists
{
	/// <summary>
	/// The struct is readonly, so fields can be set only by the constructor or by init accessors in
	/// an object initializer or with expression; after that the value cannot change.
	/// </summary>
	public readonly struct PlaybackStateChange : IEquatable<PlaybackStateChange>
	{
		private readonly bool contentPlayingStarted;
		private readonly bool contentPlayingStopped;
		private readonly bool adPhaseStarted;
		private readonly bool adPhaseEnded;
		private readonly string previousYoutubeVideoId;
		private readonly string youtubeVideoId;
		private readonly string adPhaseOverrideReason;
		/// <summary>
		/// Takes all seven values by position and validates nothing, so null ids and reasons are
		/// stored as given.
		/// </summary>
		public PlaybackStateChange(bool contentPlayingStarted, bool contentPlayingStopped, bool adPhaseStarted, bool adPhaseEnded, string previousYoutubeVideoId, string youtubeVideoId, string adPhaseOverrideReason)
		{
			this.contentPlayingStarted = contentPlayingStarted;
			this.contentPlayingStopped = contentPlayingStopped;
			this.adPhaseStarted = adPhaseStarted;
			this.adPhaseEnded = adPhaseEnded;
			this.previousYoutubeVideoId = previousYoutubeVideoId;
			this.youtubeVideoId = youtubeVideoId;
			this.adPhaseOverrideReason = adPhaseOverrideReason;
		}
		public bool ContentPlayingStarted
		{
			get
			{
				return contentPlayingStarted;
			}
			init
			{
				contentPlayingStarted = value;
			}
		}
		public bool ContentPlayingStopped
		{
			get
			{
				return contentPlayingStopped;
			}
			init
			{
				contentPlayingStopped = value;
			}
		}
		public bool AdPhaseStarted
		{
			get
			{
				return adPhaseStarted;
			}
			init
			{
				adPhaseStarted = value;
			}
		}
		public bool AdPhaseEnded
		{
			get
			{
				return adPhaseEnded;
			}
			init
			{
				adPhaseEnded = value;
			}
		}
		public string PreviousYoutubeVideoId
		{
			get
			{
				return previousYoutubeVideoId;
			}
			init
			{
				previousYoutubeVideoId = value;
			}
		}
		public string YoutubeVideoId
		{
			get
			{
				return youtubeVideoId;
			}
			init
			{
				youtubeVideoId = value;
			}
		}
		public string AdPhaseOverrideReason
		{
			get
			{
				return adPhaseOverrideReason;
			}
			init
			{
				adPhaseOverrideReason = value;
			}
		}
		/// <summary>
		/// Reports a change only when both ids are non-null and differ by ordinal, case-sensitive
		/// comparison. For example, "abc" to "ABC" gives true, but null to "abc" gives false, so
		/// the first video to appear does not count as a change.
		/// </summary>
		public bool YoutubeVideoChanged
		{
			get
			{
				string previous = PreviousYoutubeVideoId;
				if (previous != null)
				{
					string current = YoutubeVideoId;
					if (current != null)
					{
						return !string.Equals(previous, current, StringComparison.Ordinal);
					}
				}
				return false;
			}
		}
		/// <summary>
		/// Returns true as soon as any of the four flags is set. Otherwise it falls back to a video
		/// change or a non-null override reason, so an empty-string reason still makes this true.
		/// </summary>
		public bool Any
		{
			get
			{
				if (!ContentPlayingStarted && !ContentPlayingStopped && !AdPhaseStarted && !AdPhaseEnded)
				{
					return YoutubeVideoChanged || AdPhaseOverrideReason != null;
				}
				return true;
			}
		}
		/// <summary>
		/// Writes the type-name entry and an opening entry, then the members, a space if
		/// AppendMembers reports that it wrote any, and a closing brace.
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(App.Strings.StringTable.PlaybackStateChangeName());
			stringBuilder.Append(App.Strings.StringTable.StringEntry13());
			if (this.AppendMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Appends each label followed by its value, including both derived properties. A null
		/// string appends nothing after its label. It always returns true, so ToString always adds
		/// the space before the brace.
		/// </summary>
		private bool AppendMembers(StringBuilder builder)
		{
			builder.Append(App.Strings.StringTable.ContentPlayingStartedLabel());
			builder.Append(ContentPlayingStarted);
			builder.Append(App.Strings.StringTable.ContentPlayingStoppedLabel());
			builder.Append(ContentPlayingStopped);
			builder.Append(App.Strings.StringTable.AdPhaseStartedLabel());
			builder.Append(AdPhaseStarted);
			builder.Append(App.Strings.StringTable.AdPhaseEndedLabel());
			builder.Append(AdPhaseEnded);
			builder.Append(App.Strings.StringTable.PreviousYoutubeVideoIdLabel());
			builder.Append(PreviousYoutubeVideoId);
			builder.Append(App.Strings.StringTable.YoutubeVideoIdLabel());
			builder.Append(YoutubeVideoId);
			builder.Append(App.Strings.StringTable.AdPhaseOverrideReasonLabel());
			builder.Append(AdPhaseOverrideReason);
			builder.Append(App.Strings.StringTable.YoutubeVideoChangedLabel());
			builder.Append(YoutubeVideoChanged);
			builder.Append(App.Strings.StringTable.AnyLabel());
			builder.Append(Any);
			return true;
		}
		public static bool operator !=(PlaybackStateChange left, PlaybackStateChange right)
		{
			return !(left == right);
		}
		public static bool operator ==(PlaybackStateChange left, PlaybackStateChange right)
		{
			return left.Equals(right);
		}
		/// <summary>
		/// Combines the seven field hashes by repeated multiply-and-add with the factor
		/// -1521134295, in the same order that Equals checks them. The default comparer hashes a
		/// null string to zero.
		/// </summary>
		public override int GetHashCode()
		{
			return (((((EqualityComparer<bool>.Default.GetHashCode(contentPlayingStarted) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(contentPlayingStopped)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(adPhaseStarted)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(adPhaseEnded)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(previousYoutubeVideoId)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(youtubeVideoId)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(adPhaseOverrideReason);
		}
		/// <summary>
		/// Returns false for null or a boxed value of any other type, and unboxes a matching struct
		/// for the field-wise compare.
		/// </summary>
		public override bool Equals(object? obj)
		{
			if (obj is PlaybackStateChange)
			{
				return Equals((PlaybackStateChange)obj);
			}
			return false;
		}
		/// <summary>
		/// Strings are compared with the default comparer, which is ordinal, and null equals only
		/// null. The derived properties are left out because they follow from the fields.
		/// </summary>
		public bool Equals(PlaybackStateChange other)
		{
			if (EqualityComparer<bool>.Default.Equals(contentPlayingStarted, other.contentPlayingStarted) && EqualityComparer<bool>.Default.Equals(contentPlayingStopped, other.contentPlayingStopped) && EqualityComparer<bool>.Default.Equals(adPhaseStarted, other.adPhaseStarted) && EqualityComparer<bool>.Default.Equals(adPhaseEnded, other.adPhaseEnded) && EqualityComparer<string>.Default.Equals(previousYoutubeVideoId, other.previousYoutubeVideoId) && EqualityComparer<string>.Default.Equals(youtubeVideoId, other.youtubeVideoId))
			{
				return EqualityComparer<string>.Default.Equals(adPhaseOverrideReason, other.adPhaseOverrideReason);
			}
			return false;
		}
		/// <summary>
		/// The out parameters follow the constructor's parameter order, so deconstructing a value
		/// gives back the arguments it was built from.
		/// </summary>
		public void Deconstruct(out bool contentPlayingStarted, out bool contentPlayingStopped, out bool adPhaseStarted, out bool adPhaseEnded, out string? previousYoutubeVideoId, out string? youtubeVideoId, out string? adPhaseOverrideReason)
		{
			contentPlayingStarted = ContentPlayingStarted;
			contentPlayingStopped = ContentPlayingStopped;
			adPhaseStarted = AdPhaseStarted;
			adPhaseEnded = AdPhaseEnded;
			previousYoutubeVideoId = PreviousYoutubeVideoId;
			youtubeVideoId = YoutubeVideoId;
			adPhaseOverrideReason = AdPhaseOverrideReason;
		}
	}
}
