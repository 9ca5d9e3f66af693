/*
 * Turns a six-digit ASCII code into two groups of three Korean digit names joined by a middle dot,
 * e.g. 123456 reads 일이삼 · 사오육; any other input gives an empty string.
 */
namespace BraviNia.Shared;

/// 접속 코드를 말로 읽어 주는 일. 여러 화면이 같은 읽기를 쓰도록 이 한 곳만 쓴다.
public static class CodeReading
{
    static readonly string[] DigitNames =
        ["공", "일", "이", "삼", "사", "오", "육", "칠", "팔", "구"];

    /// 여섯 자리 숫자가 아니면 빈 문자열을 돌려준다.
    public static string ToKorean(string code)
    {
        if (code is null || code.Length != Limits.CodeLength || !code.All(char.IsAsciiDigit)) return string.Empty;
        int half = 3;
        return Read(code[..half]) + " · " + Read(code[half..]);
    }

    static string Read(string digits) => string.Concat(digits.Select(c => DigitNames[c - '0']));
}
