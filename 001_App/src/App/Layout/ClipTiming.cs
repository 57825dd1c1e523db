/*
 * Describes a transition by its kind code, length in frames and frame rate. From these it derives
 * whether the two sides overlap, how the frames split between the outgoing and incoming sides, the
 * duration in seconds and a sample count at 48000 per second. Overlap comes from
 * ChannelMap.IsBlendable on the kind, so the split depends on that table. Equality and hashing
 * cover only kind, frames and rate, never the derived values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using App.Strings;

namespace App.Layout;

public sealed class ClipTiming : IEquatable<ClipTiming>
{
	private readonly int _kind;

	private readonly long _frames;

	private readonly double _rate;

	private Type EqualityContract => typeof(ClipTiming);

	public int Kind
	{
		get
		{
			return _kind;
		}
		init
		{
			_kind = value;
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

	public double Rate
	{
		get
		{
			return _rate;
		}
		init
		{
			_rate = value;
		}
	}

	/// <summary>
	/// Kind 0, kinds 2 and 24 and any out-of-range kind do not overlap.
	/// </summary>
	public bool Overlaps => ChannelMap.IsBlendable(Kind);

	public string DipColour
	{
		get
		{
			if (Kind != 24)
			{
				return string.Empty;
			}
			return StringTable.xA();
		}
	}

	/// <summary>
	/// Plain double division: a zero Rate yields infinity, or NaN when Frames is also zero.
	/// </summary>
	public double Seconds => (double)Frames / Rate;

	public long OutFrames
	{
		get
		{
			if (!Overlaps)
			{
				// Without overlap the frames are split and the outgoing side takes the floor half,
				// so 25 frames give 12 out and 13 in; with overlap both sides span all frames.
				return Frames / 2;
			}
			return Frames;
		}
	}

	public long InFrames
	{
		get
		{
			if (!Overlaps)
			{
				return Frames - OutFrames;
			}
			return Frames;
		}
	}

	public long ToSampleCount(long frameCount)
	{
		// Converts frames to seconds, then to samples at 48000 per second, rounding halves to
		// even: 30 frames at 25 per second give 57600, and one frame at 29.97 gives 1602.
		return (long)Math.Round((double)frameCount / Rate * 48000.0);
	}

	public ClipTiming(int kind, long frames, double rate)
	{
		_kind = kind;
		_frames = frames;
		_rate = rate;
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(StringTable.xa());
		stringBuilder.Append(StringTable.StringEntry13());
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		// Throws InsufficientExecutionStackException when the stack is nearly exhausted, rather
		// than overflowing.
		RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append(StringTable.gR());
		builder.Append(Kind.ToString());
		builder.Append(StringTable.TF());
		builder.Append(Frames.ToString());
		builder.Append(StringTable.uc());
		builder.Append(Rate.ToString());
		builder.Append(StringTable.xB());
		builder.Append(Overlaps.ToString());
		builder.Append(StringTable.xb());
		builder.Append(DipColour);
		builder.Append(StringTable.og());
		builder.Append(Seconds.ToString());
		builder.Append(StringTable.VF());
		builder.Append(OutFrames.ToString());
		builder.Append(StringTable.Vf());
		builder.Append(InFrames.ToString());
		return true;
	}

	public static bool operator !=(ClipTiming left, ClipTiming right)
	{
		return !(left == right);
	}

	public static bool operator ==(ClipTiming left, ClipTiming right)
	{
		// Two nulls or the same reference are equal; a null left side against a non-null right
		// side is unequal.
		if ((object)left != right)
		{
			if ((object)left != null)
			{
				return left.Equals(right);
			}
			return false;
		}
		return true;
	}

	public override int GetHashCode()
	{
		return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_kind)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_frames)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(_rate);
	}

	public override bool Equals(object obj)
	{
		return Equals(obj as ClipTiming);
	}

	public bool Equals(ClipTiming other)
	{
		if ((object)this == other)
		{
			return true;
		}
		if ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(_kind, other._kind) && EqualityComparer<long>.Default.Equals(_frames, other._frames))
		{
			return EqualityComparer<double>.Default.Equals(_rate, other._rate);
		}
		return false;
	}

	public ClipTiming Clone()
	{
		return new ClipTiming(this);
	}

	private ClipTiming(ClipTiming original)
	{
		_kind = original._kind;
		_frames = original._frames;
		_rate = original._rate;
	}

	public void Deconstruct(out int kind, out long frames, out double rate)
	{
		kind = Kind;
		frames = Frames;
		rate = Rate;
	}
}
