/*
 * Validates and tidies a user-typed category name; an empty result means the item has no category.
 */
namespace VelleNix.Core;

public static class CategoryName
{
    public const int MaxLength = 40;
    private static readonly char[] Forbidden = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>Чистит своё название: режет пробелы; ошибка — запрещённые символы; пустая по умолчанию — без категории.</summary>
    public static string Normalize(string? raw)
    {
        raw = (raw ?? "").Trim();
        if (raw.Length == 0) return "";
        // Path characters are checked before any other step, so a name such as "a/b" is rejected
        // outright rather than altered.
        if (raw.IndexOfAny(Forbidden) >= 0) throw new ArgumentException(
            $"В названии категории нельзя использовать символы пути: {string.Join(' ', Forbidden)}");
        if (raw.Any(char.IsControl)) throw new ArgumentException("В названии категории есть недопустимые управляющие символы.");
        // Collapses runs of spaces into one, so "a   b" becomes "a b". The length limit then
        // applies to the collapsed text.
        raw = string.Join(' ', raw.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (raw.Length > MaxLength) throw new ArgumentException($"Название категории длиннее {MaxLength} символов.");
        if (raw.EndsWith('.')) throw new ArgumentException("Название категории не может заканчиваться точкой.");
        if (string.Equals(raw, ".", StringComparison.Ordinal) || raw == "..")
            throw new ArgumentException("Категория не может называться «.» или «..».");
        return raw;
    }
}
