/*
 * Declares public choice enumerations for the model-fit namespace, each numbered from zero without
 * gaps, so the default value of each is its Option0 member.
 */
namespace App.ModelFit;

public enum Level
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3,
    Option4 = 4
}

public enum Tier
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3
}

public enum Phase
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2
}

public enum Status
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3,
    Option4 = 4,
    Option5 = 5
}

public enum Category
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3,
    Option4 = 4
}

/// <summary>
/// Stage is internal, so no public member may expose it; its 17 members run 0 through 16.
/// </summary>
internal enum Stage
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3,
    Option4 = 4,
    Option5 = 5,
    Option6 = 6,
    Option7 = 7,
    Option8 = 8,
    Option9 = 9,
    Option10 = 10,
    Option11 = 11,
    Option12 = 12,
    Option13 = 13,
    Option14 = 14,
    Option15 = 15,
    Option16 = 16
}

public enum Rank
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3,
    Option4 = 4,
    Option5 = 5,
    Option6 = 6,
    Option7 = 7,
    Option8 = 8,
    Option9 = 9,
    Option10 = 10
}
