/*
 * Holds an immutable triple of a clip number, a starting frame and a frame count, with value
 * equality over all three fields and a text form built from string-table labels.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Strings;

namespace App.Layout;

public readonly struct ClipRange : IEquatable<ClipRange>
{
	private readonly int _clip;

	private readonly long _from;

	private readonly long _frames;

	public int Clip
	{
		get
		{
			return _clip;
		}
		init
		{
			_clip = value;
		}
	}

	public long From
	{
		get
		{
			return _from;
		}
		init
		{
			_from = value;
		}
	}

	public long Frames
	{
		get
		{
			return _frames;
		}
		init
		{
			_frames = value;
		}
	}

	/// <summary>
	/// No checks are made, so negative or zero values are stored as given.
	/// </summary>
	public ClipRange(int Clip, long From, long Frames)
	{
		_clip = Clip;
		_from = From;
		_frames = Frames;
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(StringTable.xC());
		stringBuilder.Append(StringTable.StringEntry13());
		// PrintMembers always returns true, so a space always comes before the closing brace.
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		builder.Append(StringTable.xc());
		builder.Append(Clip.ToString());
		builder.Append(StringTable.xD());
		builder.Append(From.ToString());
		builder.Append(StringTable.TF());
		builder.Append(Frames.ToString());
		return true;
	}

	public static bool operator !=(ClipRange left, ClipRange right)
	{
		return !(left == right);
	}

	public static bool operator ==(ClipRange left, ClipRange right)
	{
		return left.Equals(right);
	}

	public override int GetHashCode()
	{
		// Mixes the three field hashes in declaration order, so equal ranges always hash equally.
		return (EqualityComparer<int>.Default.GetHashCode(_clip) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_from)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_frames);
	}

	public override bool Equals(object obj)
	{
		// Null or any other type, including a boxed value of a different struct, compares unequal.
		if (!(obj is ClipRange))
		{
			return false;
		}
		return Equals((ClipRange)obj);
	}

	public bool Equals(ClipRange other)
	{
		return EqualityComparer<int>.Default.Equals(_clip, other._clip) && EqualityComparer<long>.Default.Equals(_from, other._from) && EqualityComparer<long>.Default.Equals(_frames, other._frames);
	}

	/// <summary>
	/// Outputs the fields in constructor order, so positional patterns read clip, start, count.
	/// </summary>
	public void Deconstruct(out int Clip, out long From, out long Frames)
	{
		Clip = this.Clip;
		From = this.From;
		Frames = this.Frames;
	}
}
