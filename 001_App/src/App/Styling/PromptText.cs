using App.Meetings;
using App.Strings;

namespace App.Styling;

/// <summary>
/// Turns the user's words into what is sent to the refining model, and reads its answer.
/// </summary>
public static class PromptText
{
	/// <summary>
	/// The longest prompt asked for, the same bound the schema gives.
	/// </summary>
	public const int MaxPromptLength = 700;

	/// <summary>
	/// The instructions for turning a request into a prompt for a text to image model.
	/// </summary>
	public const string GenerationInstructions = "You prepare prompts for an image generation model. The user's request is a short description of a picture. First decide whether the request is written in English. If it is not English, answer with english false and an empty prompt, and do nothing else: never translate. If it is English, write the prompt: one detailed English description of the same picture. Name the subject first, exactly as the user named it, then add how it looks, the setting, the light, the camera or the art style and the mood. Keep every fact of the request and add only detail that fits it. Text that should be written inside the picture stays as the user wrote it, in double quotes. The prompt is 40 to 90 words, one paragraph, no lists.";

	/// <summary>
	/// The instructions used when the picture is an edit.
	/// </summary>
	public const string EditInstructions = "You prepare instructions for an image editing model. The user's request says what to change in a picture. First decide whether the request is written in English. If it is not English, answer with english false and an empty prompt, and do nothing else: never translate. If it is English, write the prompt: one clear English instruction that says what to change and that everything else stays as it is. Keep every fact of the request and add nothing the user did not ask for. Text that should be written inside the picture stays as the user wrote it, in double quotes. The prompt is 15 to 50 words.";

	/// <summary>
	/// The shape of the answer asked of the model.
	/// </summary>
	public const string ResponseSchema = "{\"type\":\"object\",\"properties\":{\"english\":{\"type\":\"boolean\"},\"prompt\":{\"type\":\"string\",\"maxLength\":700}},\"required\":[\"english\",\"prompt\"],\"additionalProperties\":false}";

	/// <summary>
	/// Whether the text holds any letter outside ASCII.
	/// </summary>
	public static bool ContainsNonAsciiLetters(string text)
	{
		// Only characters above U+007F count, so ASCII digits and punctuation never make this
		// true.
		return System.Linq.Enumerable.Any(source: text, predicate: c => c > '\u007f' && char.IsLetter(c));
	}

	/// <summary>
	/// The user message: the fixed lead-in followed by the trimmed request.
	/// </summary>
	public static string BuildUserMessage(string prompt)
	{
		// Only the request is trimmed; the lead-in is prepended exactly as the string table gives
		// it.
		return StringTable.UserMessagePrefix() + prompt.Trim();
	}

	/// <summary>
	/// What is left of an answer that parsed: the prompt, <see langword="null" /> when
	/// there is none, and whether the answer said the request was not in English.
	/// </summary>
	public static string? ParsePromptResponse(string text, out bool rejected)
	{
		// Set before the try so it is false on every path that returns early or throws.
		rejected = false;
		try
		{
			using var document = System.Text.Json.JsonDocument.Parse(text);
			System.Text.Json.JsonElement root = document.RootElement;
			// An answer that is not an object, or whose prompt is missing or not a string, yields
			// null with rejected still false.
			if (root.ValueKind != System.Text.Json.JsonValueKind.Object || !root.TryGetProperty(StringTable.PromptPropertyName(), out var value) || value.ValueKind != System.Text.Json.JsonValueKind.String)
			{
				return null;
			}

			// Only a literal false counts as a rejection; a missing or non-boolean english value
			// is read as accepted.
			if (root.TryGetProperty(StringTable.EnglishPropertyName(), out var english) && english.ValueKind == System.Text.Json.JsonValueKind.False)
			{
				rejected = true;
				return null;
			}

			// Any run of whitespace becomes one space and the ends are dropped, so "a\n\n b "
			// becomes "a b".
			string words = string.Join(' ', (value.GetString() ?? "").Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries));
			// The bound is looser than the 700 the schema asks for, so a slightly long answer is
			// still kept; fewer than 8 characters is refused.
			if (words.Length < 8 || words.Length > 750 || MeetingParser.LooksGarbled(words))
			{
				return null;
			}

			return words;
		}
		catch (System.Text.Json.JsonException)
		{
			return null;
		}
	}
}
