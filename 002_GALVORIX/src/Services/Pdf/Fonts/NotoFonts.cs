/*
 * Supplies bundled font files as byte arrays. Each face maps to an embedded resource name, Load
 * reads that resource once and keeps the bytes in a cache guarded by a lock, and TryLoad turns
 * failures into a false result. FamilyFor gives the family name to register a face under, with
 * both sans weights sharing one family.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GALVORIX.Services.Pdf.Fonts
{
    public static class NotoFonts
    {
        public const string FamilySans = "GALVORIX Sans";
        public const string FamilyCjk = "GALVORIX CJK";
        public const string FamilyArabic = "GALVORIX Arabic";
        public const string FamilyHebrew = "GALVORIX Hebrew";
        public const string FamilyDevanagari = "GALVORIX Devanagari";

        private static readonly IReadOnlyDictionary<NotoFace, string> ResourceNames =
            new Dictionary<NotoFace, string>
            {
                [NotoFace.SansRegular] = "GALVORIX.Fonts.NotoSans-Regular.ttf",
                [NotoFace.SansBold] = "GALVORIX.Fonts.NotoSans-Bold.ttf",
                [NotoFace.Cjk] = "GALVORIX.Fonts.NotoSansSC-Regular.ttf",
                [NotoFace.Arabic] = "GALVORIX.Fonts.NotoSansArabic-Regular.ttf",
                [NotoFace.Hebrew] = "GALVORIX.Fonts.NotoSansHebrew-Regular.ttf",
                [NotoFace.Devanagari] = "GALVORIX.Fonts.NotoSansDevanagari-Regular.ttf",
            };

        /// <summary>
        /// Written only inside lock (Gate). Callers receive the cached array itself, so changing it
        /// would change what later callers get.
        /// </summary>
        private static readonly Dictionary<NotoFace, byte[]> Cache = new();

        private static readonly object Gate = new();

        /// <summary>
        /// Holding the lock across the resource read means concurrent first requests for a face
        /// read it only once. A face without a ResourceNames entry throws KeyNotFoundException, and
        /// a missing resource throws InvalidOperationException without caching anything.
        /// </summary>
        public static byte[] Load(NotoFace face)
        {
            lock (Gate)
            {
                if (Cache.TryGetValue(face, out var cached))
                {
                    return cached;
                }

                var assembly = typeof(NotoFonts).Assembly;
                var name = ResourceNames[face];
                using Stream stream = assembly.GetManifestResourceStream(name)
                    ?? throw new InvalidOperationException(
                        $"Bundled font resource '{name}' is missing from the assembly. " +
                        "Check the EmbeddedResource entries in GALVORIX.csproj.");
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                var bytes = copy.ToArray();
                Cache[face] = bytes;
                return bytes;
            }
        }

        /// <summary>
        /// Returns false on any exception from Load and also for a zero-length resource; bytes is
        /// empty in both cases.
        /// </summary>
        public static bool TryLoad(NotoFace face, out byte[] bytes)
        {
            try
            {
                bytes = Load(face);
                return bytes.Length > 0;
            }
            catch
            {
                bytes = Array.Empty<byte>();
                return false;
            }
        }

        /// <summary>
        /// Unknown enum values fall back to the sans family.
        /// </summary>
        public static string FamilyFor(NotoFace face) => face switch
        {
            NotoFace.SansRegular or NotoFace.SansBold => FamilySans,
            NotoFace.Cjk => FamilyCjk,
            NotoFace.Arabic => FamilyArabic,
            NotoFace.Hebrew => FamilyHebrew,
            NotoFace.Devanagari => FamilyDevanagari,
            _ => FamilySans,
        };
    }
}
