using System;
using System.Collections.Generic;

namespace EvteFen.Desktop.Streaming;

/// <summary>
/// Payload for one row in the "Select Notifications to Display" list.
/// </summary>
/// <param name="OtherScenes">Other broadcaster Name + StreamerName values linked to this notification.</param>
/// <param name="Camera">Camera placement and shape (outset, width, shape).</param>
/// <param name="StreamerName">Primary Twitch logon of the broadcaster this notification is linked to.</param>
/// <param name="NameLine">Primary display line.</param>
/// <param name="NameFromAccount">Account display name backing the primary line, or empty when none applies.</param>
/// <param name="CanRemove">True when this notification can be removed.</param>
/// <param name="OwnScene">True when this notification's Scene is the account-bound 'Own' token.</param>
public sealed record StreamSetup(
	IReadOnlyList<(string Name, string StreamerName)> OtherScenes,
	(int Outset, int Width, Models.RecordingCameraShape Shape) Camera,
	string StreamerName,
	string NameLine,
	string NameFromAccount,
	bool CanRemove,
	bool OwnScene)
{
	/// <summary>
	/// Gets the Tuple of Name and StreamerName.
	/// </summary>
	public

		IReadOnlyList<(string Name, string StreamerName)>

		OtherScenes { get; init; } = OtherScenes;

	/// <summary>
	/// Gets the Camera.
	/// </summary>
	public

		(int Outset, int Width, Models.RecordingCameraShape Shape)

		Camera { get; init; } = Camera;

	/// <summary>
	/// Gets the Streamer name.
	/// </summary>
	public

		string

		StreamerName { get; init; } = StreamerName;

	/// <summary>
	/// Gets the name line.
	/// </summary>
	public

		string

		NameLine { get; init; } = NameLine;

	/// <summary>
	/// Gets the account display name backing the primary line, or empty when none applies.
	/// </summary>
	public

		string

		NameFromAccount { get; init; } = NameFromAccount;

	/// <summary>
	/// Gets a value indicating whether this instance can remove.
	/// </summary>
	public

		bool

		CanRemove { get; init; } = CanRemove;

	/// <summary>
	/// Gets a value indicating whether this notification's Scene is the account-bound 'Own' token.
	/// </summary>
	public

		bool

		OwnScene { get; init; } = OwnScene;

	/// <summary>
	/// Gets the chat-goal target: (GoalText, MinBits, GoalDays).
	/// </summary>
	public

		(string GoalText, int MinBits, int GoalDays)

		Goal { get; init; } = ("Bits Goal", 0, 20);

	/// <summary>
	/// Gets a value indicating whether the Twitch option is on.
	/// </summary>
	public

		bool

		TwitchOn { get; init; }
}
