/*
 * Defines the 32 valid codes, 0 to 31, and places each in exactly one of 20 groups: four groups
 * hold four codes each and the rest hold one. Callers validate or normalize a code, find its group
 * and its position in that group, and map a group and position back to a code. Out-of-range input
 * falls back to a default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.ModelFit;

namespace App.Layout;

public static class ChannelMap
{
	public const int Code0 = 0;

	public const int Code1 = 1;

	public const int Code2 = 2;

	public const int Code3 = 3;

	public const int Code4 = 4;

	public const int Code5 = 5;

	public const int Code6 = 6;

	public const int Code7 = 7;

	public const int Code8 = 8;

	public const int Code9 = 9;

	public const int Code10 = 10;

	public const int Code11 = 11;

	public const int Code12 = 12;

	public const int Code13 = 13;

	public const int Code14 = 14;

	public const int Code15 = 15;

	public const int Code16 = 16;

	public const int Code17 = 17;

	public const int Code18 = 18;

	public const int Code19 = 19;

	public const int Code20 = 20;

	public const int Code21 = 21;

	public const int Code22 = 22;

	public const int Code23 = 23;

	public const int Code24 = 24;

	public const int Code25 = 25;

	public const int Code26 = 26;

	public const int Code27 = 27;

	public const int Code28 = 28;

	public const int Code29 = 29;

	public const int Code30 = 30;

	public const int Code31 = 31;

	public const int CodeMax = 31;

	/// <summary>
	/// A group index is not the code it holds: group 3 holds code 24, and group 6 holds codes 3 to
	/// 6.
	/// </summary>
	public static readonly IReadOnlyList<IReadOnlyList<int>> Groups = new ArrayItemList<IReadOnlyList<int>>(new IReadOnlyList<int>[20]
	{
		new SingleItemList<int>(0),
		new SingleItemList<int>(1),
		new SingleItemList<int>(2),
		new SingleItemList<int>(24),
		new SingleItemList<int>(31),
		new SingleItemList<int>(23),
		new ArrayItemList<int>(new int[4] { 3, 4, 5, 6 }),
		new ArrayItemList<int>(new int[4] { 7, 8, 9, 10 }),
		new ArrayItemList<int>(new int[4] { 11, 12, 13, 14 }),
		new ArrayItemList<int>(new int[4] { 15, 16, 17, 18 }),
		new SingleItemList<int>(19),
		new SingleItemList<int>(20),
		new SingleItemList<int>(21),
		new SingleItemList<int>(22),
		new SingleItemList<int>(25),
		new SingleItemList<int>(26),
		new SingleItemList<int>(27),
		new SingleItemList<int>(28),
		new SingleItemList<int>(29),
		new SingleItemList<int>(30)
	});

	public static bool IsValid(int code)
	{
		return code >= 0 && code <= 31;
	}

	public static bool IsSpecial(int code)
	{
		return code == 2 || code == Code24;
	}

	public static bool IsBlendable(int code)
	{
		// Code 0, codes 2 and 24, and anything outside 0 to 31 are not blendable; every other code
		// is.
		if (IsValid(code) && code != 0)
		{
			return !IsSpecial(code);
		}
		return false;
	}

	public static int Normalize(int code)
	{
		if (!IsValid(code))
		{
			// An invalid code such as 32 or -1 becomes 1, which matches the fallback group
			// FindGroup uses.
			return 1;
		}
		return code;
	}

	public static int FindGroup(int code)
	{
		for (int group = 0; group < Groups.Count; group++)
		{
			if (Groups[group].Contains(code))
			{
				return group;
			}
		}
		// Reached only for codes outside 0 to 31, since every valid code sits in some group; group
		// 1 holds code 1.
		return 1;
	}

	public static int IndexInGroup(int code)
	{
		// An unknown code falls into group 1, where IndexOf gives -1, which is clamped to 0; code
		// 9 gives group 7 and index 2.
		return Math.Max(0, Groups[FindGroup(code)].ToList().IndexOf(code));
	}

	public static bool IsQuad(int group)
	{
		if (group >= 0 && group < Groups.Count)
		{
			if (Groups[group].Count == 4)
			{
				return true;
			}
		}
		return false;
	}

	public static int Lookup(int group, int index)
	{
		// Both clamps keep the lookup in range: Lookup(25, 5) clamps to group 19 and index 0,
		// returning 30.
		int clampedGroup = Math.Clamp(group, 0, Groups.Count - 1);
		IReadOnlyList<int> codes = Groups[clampedGroup];
		int clampedIndex = Math.Clamp(index, 0, codes.Count - 1);
		return codes[clampedIndex];
	}
}
