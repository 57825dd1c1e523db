using System;

namespace App.ModelFit;

// Checks whether a clipboard string is a bare name rather than a path or address.
public static class PlainNameValidator
{
    // True when text has no path separators, colons or control characters and is not made only of dots and spaces.
    public static bool IsPlainName(string text)
    {
        // Null, empty and whitespace-only text are never a plain name.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string value = text;
        for (int index = 0; index < value.Length; index++)
        {
            char ch = value[index];
            if (ch == '/' || ch == ':' || ch == '\\' || char.IsControl(ch))
            {
                return false;
            }
        }

        // Names made only of dots and spaces, such as "." or "..", are rejected; dots inside a
        // name like "a.txt" are kept.
        return text.Trim(' ', '.').Length > 0;
    }
}
