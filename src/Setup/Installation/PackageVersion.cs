using System.Globalization;
using System.Linq;

namespace Dramerel.App.Ivy.Setup.Installation;

/// <summary>Windows PackageVersion의 Major.Minor.Build.Revision 4개 구성 요소.</summary>
internal readonly record struct PackageVersion(
    ushort Major,
    ushort Minor,
    ushort Build,
    ushort Revision) : IComparable<PackageVersion>
{
    // 점으로 나뉜 10진수 구성 요소 네 개(각 0~65535)로 된 텍스트만 받아들입니다.
    internal static bool TryParse(string? text, out PackageVersion version)
    {
        // Every false return leaves version as 0.0.0.0.
        version = default;
        var pieces = text?.Split('.');
        // Null text yields null pieces and fails here too, as do "1.2.3" and "1.2.3.4.5".
        if (pieces is not { Length: 4 })
            return false;

        var values = new ushort[4];
        for (var index = 0; index < pieces.Length; index++)
        {
            var piece = pieces[index];
            // Rejects empty pieces such as in "1..2.3", pieces over five characters, and any sign,
            // space or non-ASCII digit. ushort.TryParse then rejects 65536 to 99999, so "70000"
            // passes the length and digit checks but fails here.
            if (piece.Length is 0 or > 5 ||
                !piece.All(char.IsAsciiDigit) ||
                !ushort.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out values[index]))
            {
                return false;
            }
        }

        version = new PackageVersion(values[0], values[1], values[2], values[3]);
        return true;
    }

    public int CompareTo(PackageVersion other)
    {
        var compared = Major.CompareTo(other.Major);
        if (compared != 0) return compared;
        compared = Minor.CompareTo(other.Minor);
        if (compared != 0) return compared;
        compared = Build.CompareTo(other.Build);
        return compared != 0 ? compared : Revision.CompareTo(other.Revision);
    }

    public static bool operator <(PackageVersion left, PackageVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(PackageVersion left, PackageVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(PackageVersion left, PackageVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(PackageVersion left, PackageVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Build}.{Revision}");
}
