namespace ScreenLingo;

/// <summary>
/// A language as Google's translation codes name it, with the Korean name the pickers show and
/// the Tesseract data that reads it.
/// </summary>
sealed record Language(string Code, string Name, string OcrData)
{
    public static readonly IReadOnlyList<Language> Targets = new Language[]
    {
        new("ko", "한국어", "kor"), new("en", "영어", "eng"), new("ja", "일본어", "jpn"),
        new("zh-CN", "중국어(간체)", "chi_sim"), new("zh-TW", "중국어(번체)", "chi_tra"),
    };

    // Automatic detection reads with the data of every target, since any of them may be on screen.
    public static readonly IReadOnlyList<Language> Sources =
        new[] { new Language("auto", "자동 감지", string.Join("+", Targets.Select(x => x.OcrData))) }.Concat(Targets).ToArray();

    public override string ToString() => Name;

    /// <summary>
    /// The language the letters' script points to, or null for Latin text or no letters, where the
    /// service's own detection stands. Any kana means Japanese, because Japanese mixes kana with Han.
    /// </summary>
    public static string? ScriptHint(string text)
    {
        int hangul = 0, han = 0, latin = 0;
        foreach (var c in text)
        {
            if (c is >= '\u3040' and <= '\u30FF') return "ja";
            if (c is >= '\uAC00' and <= '\uD7A3' or >= '\u1100' and <= '\u11FF' or >= '\u3130' and <= '\u318F') hangul++;
            else if (c is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF') han++;
            else if (char.IsLetter(c)) latin++;
        }
        if (hangul == 0 && han == 0) return null;
        if (latin > hangul && latin > han) return null;
        return hangul >= han ? "ko" : "zh-CN";
    }
}
