using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Security.Cryptography;

// net48 members the files use that neither net48 nor Polyfill provides.
namespace System.Collections.Generic
{
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();

        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        public int GetHashCode(object? obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj!);
    }
}

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation,
        Rfc3279DerSequence
    }
}

namespace PelriTo
{
    internal static class NetCompat
    {
        extension(Path)
        {
            public static bool IsPathFullyQualified(string path)
            {
                if (Path.DirectorySeparatorChar == '/')
                {
                    return path.StartsWith("/", StringComparison.Ordinal);
                }

                return path.StartsWith(@"\\", StringComparison.Ordinal)
                    || (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
            }
        }

        extension(DateTime)
        {
            public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        extension(int)
        {
            public static int Parse(ReadOnlySpan<char> text, IFormatProvider provider) => int.Parse(text.ToString(), provider);
        }

        extension(SHA256)
        {
            public static int HashSizeInBytes => 32;
        }

        // .NET Framework's ECDsa already verifies the IEEE P1363 form.
        public static bool VerifyHash(this ECDsa key, ReadOnlySpan<byte> hash, ReadOnlySpan<byte> signature, DSASignatureFormat format)
            => format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation && key.VerifyHash(hash.ToArray(), signature.ToArray());

        // Mono 6.8 never hands a URL or folder on to xdg-open itself, so Unix starts it directly.
        public static ProcessStartInfo DesktopOpen(string target) => Path.DirectorySeparatorChar == '/'
            ? new ProcessStartInfo("xdg-open") { Arguments = "\"" + target.Replace("\"", "\\\"") + "\"", UseShellExecute = false }
            : new ProcessStartInfo(target) { UseShellExecute = true };

        // No DPI scaling under Mono: the logical value is the device value.
        public static int LogicalToDeviceUnits(this Control control, int value) => value;

        public static void FillRoundedRectangle(this Graphics graphics, Brush brush, RectangleF bounds, SizeF radius)
        {
            using GraphicsPath path = RoundedPath(bounds, radius);
            graphics.FillPath(brush, path);
        }

        public static void DrawRoundedRectangle(this Graphics graphics, Pen pen, RectangleF bounds, SizeF radius)
        {
            using GraphicsPath path = RoundedPath(bounds, radius);
            graphics.DrawPath(pen, path);
        }

        private static GraphicsPath RoundedPath(RectangleF bounds, SizeF radius)
        {
            float width = Math.Min(radius.Width * 2, bounds.Width);
            float height = Math.Min(radius.Height * 2, bounds.Height);
            GraphicsPath path = new();
            if (width <= 0 || height <= 0)
            {
                path.AddRectangle(bounds);
                return path;
            }

            path.AddArc(bounds.Left, bounds.Top, width, height, 180, 90);
            path.AddArc(bounds.Right - width, bounds.Top, width, height, 270, 90);
            path.AddArc(bounds.Right - width, bounds.Bottom - height, width, height, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - height, width, height, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
