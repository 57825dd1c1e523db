/*
 * Turns a meeting summary or a chapter list into text. FormatSummary writes up to four sections in
 * a fixed order (summary, decisions, tasks, chapters), skipping each one that is empty. Its local
 * helpers share the same builder and markdown flag, so every heading and bullet follows the chosen
 * style. FormatChapters writes only the chapter lines.
 */
using System.Text;
using App.Strings;
using App.Styling;

namespace App.Meetings;

public static class MarkdownFormatter
{
    /// <summary>Writes the summary, decisions, tasks and chapters of a meeting as Markdown or plain text.</summary>
    public static string FormatSummary(MeetingSummary summary, bool markdown, MeetingNotes labels)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(labels);

        var builder = new StringBuilder();

        // The summary section is written when it has either body text or points, with a single
        // heading above both.
        if (summary.Summary.Length > 0 || summary.Points.Count > 0)
        {
            AppendHeading(labels.Summary);

            if (summary.Summary.Length > 0)
            {
                builder.Append(summary.Summary).Append(StringTable.SectionBreak());
            }

            foreach (var point in summary.Points)
            {
                AppendBullet(point);
            }

            if (summary.Points.Count > 0)
            {
                builder.Append('\n');
            }
        }

        if (summary.Decisions.Count > 0)
        {
            AppendHeading(labels.Decisions);

            foreach (var decision in summary.Decisions)
            {
                AppendBullet(decision);
            }

            builder.Append('\n');
        }

        if (summary.Tasks.Count > 0)
        {
            AppendHeading(labels.ToDo);

            foreach (var task in summary.Tasks)
            {
                // The owner key is swapped for its localized label. Any other owner value leaves
                // who null, so the task text is written without a prefix.
                var who = task.Who == StringTable.MeKey() ? labels.Me
                    : task.Who == StringTable.OthersKey() ? labels.Others
                    : null;

                AppendBullet(who == null ? task.What : who + StringTable.TaskSeparator() + task.What);
            }

            builder.Append('\n');
        }

        if (summary.Chapters.Count > 0)
        {
            AppendHeading(labels.Chapters);

            // Only the last chapter's start is checked, so every time in the list uses the same
            // format. For example, a last chapter at 3700 seconds makes all times include hours,
            // even a first chapter at 0.
            var hasHours = summary.Chapters[^1].Seconds >= 3600d;

            foreach (var chapter in summary.Chapters)
            {
                builder.Append(TimeFormatter.Format(chapter.Seconds, hasHours))
                    .Append(' ')
                    .Append(chapter.Title)
                    .Append(markdown ? StringTable.MarkdownLineEnd() : StringTable.PlainLineEnd());
            }

            builder.Append('\n');
        }

        return builder.ToString();

        // Plain text has no heading marker, so the title is upper-cased to stand out instead.
        void AppendHeading(string title) =>
            builder.Append(markdown ? StringTable.MarkdownHeading() + title : title.ToUpperInvariant()).Append(StringTable.SectionBreak());

        void AppendBullet(string text) =>
            builder.Append(markdown ? StringTable.MarkdownBullet() : StringTable.PlainBullet()).Append(text).Append('\n');
    }

    /// <summary>Writes one line per chapter: its start time followed by its title.</summary>
    public static string FormatChapters(IReadOnlyList<Chapter> chapters)
    {
        ArgumentNullException.ThrowIfNull(chapters);

        // An empty list sets no hours flag and joins to an empty string.
        var hasHours = chapters.Count > 0 && chapters[^1].Seconds >= 3600d;

        return string.Join('\n', chapters.Select(it => TimeFormatter.Format(it.Seconds, hasHours) + StringTable.StringEntry37() + it.Title));
    }
}
