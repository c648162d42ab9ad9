/*
 * Splits text into runs of a single script class, so each run can be drawn with a matching bundled
 * font face. Segment walks the string by code point and asks ClassifyCodepoint for a class. It
 * starts a new run only when a classified code point differs from the current run's class.
 * Characters with no class, such as digits, spaces, punctuation and combining marks, join
 * whichever run is open. FaceForScript then picks the face for each run's class.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GALVORIX.Services.Pdf.Fonts
{
    public readonly record struct NotoRun(string Text, NotoScriptClass Script);

    public static class NotoScript
    {
        /// <summary>
        /// Null or empty text yields no runs, and concatenating the runs' texts reproduces the
        /// input. Example: "Hi שלום!" gives "Hi " as Latin (the space joins the open run) and
        /// "שלום!" as Hebrew. Leading neutral characters take the class of the first classified
        /// one, so "12 abc" is one Latin run.
        /// </summary>
        public static IReadOnlyList<NotoRun> Segment(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return Array.Empty<NotoRun>();
            }

            var runs = new List<NotoRun>();
            var current = new StringBuilder();
            NotoScriptClass? classOfCurrent = null;
            int index = 0;
            while (index < text.Length)
            {
                int cp;
                int width;
                // A valid surrogate pair is combined into one code point so supplementary CJK
                // characters classify correctly. A lone surrogate is classified by its own char
                // value.
                if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length
                    && char.IsLowSurrogate(text[index + 1]))
                {
                    cp = char.ConvertToUtf32(text[index], text[index + 1]);
                    width = 2;
                }
                else
                {
                    cp = text[index];
                    width = 1;
                }

                NotoScriptClass? cls = ClassifyCodepoint(cp);
                string piece = text.Substring(index, width);

                if (cls is null)
                {
                    if (classOfCurrent.HasValue)
                    {
                        current.Append(piece);
                    }
                    else
                    {
                        current.Append(piece);
                    }
                }
                else if (!classOfCurrent.HasValue)
                {
                    classOfCurrent = cls;
                    current.Append(piece);
                }
                else if (cls == classOfCurrent)
                {
                    current.Append(piece);
                }
                else
                {
                    runs.Add(new NotoRun(current.ToString(), classOfCurrent.Value));
                    current.Clear();
                    classOfCurrent = cls;
                    current.Append(piece);
                }

                index += width;
            }

            // If the text contains no classified code point at all, its single run gets the enum's
            // default value.
            if (current.Length > 0)
            {
                runs.Add(new NotoRun(current.ToString(),
                    classOfCurrent.GetValueOrDefault()));
            }

            return runs;
        }

        /// <summary>
        /// Bold only affects Latin and the fallback; every other script has a single regular face.
        /// </summary>
        public static NotoFace FaceForScript(NotoScriptClass script, bool bold = false) => script switch
        {
            NotoScriptClass.Latin => bold ? NotoFace.SansBold : NotoFace.SansRegular,
            NotoScriptClass.Han => NotoFace.Cjk,
            NotoScriptClass.Arabic => NotoFace.Arabic,
            NotoScriptClass.Hebrew => NotoFace.Hebrew,
            NotoScriptClass.Devanagari => NotoFace.Devanagari,
            _ => bold ? NotoFace.SansBold : NotoFace.SansRegular,
        };

        /// <summary>
        /// Ranges are checked in order and the first match wins; anything unmatched, including
        /// Greek and Cyrillic, is Latin. The first tests return null for ASCII and Latin-1
        /// non-letters, general punctuation, superscripts and subscripts, and combining diacritics.
        /// </summary>
        internal static NotoScriptClass? ClassifyCodepoint(int cp)
        {
            if (cp <= 0x40 || cp is >= 0x5B and <= 0x60 or >= 0x7B and <= 0xBF)
            {
                return null;
            }

            if (cp is >= 0x2000 and <= 0x206F)
            {
                return null;
            }

            if (cp is >= 0x2070 and <= 0x209F)
            {
                return null;
            }

            if (cp is >= 0x0300 and <= 0x036F)
            {
                return null;
            }

            if (cp is (>= 0x0590 and <= 0x05FF) or (>= 0xFB1D and <= 0xFB4F))
            {
                return NotoScriptClass.Hebrew;
            }

            if (cp is (>= 0x0600 and <= 0x06FF) or (>= 0x0750 and <= 0x077F)
                or (>= 0x08A0 and <= 0x08FF) or (>= 0xFB50 and <= 0xFDFF)
                or (>= 0xFE70 and <= 0xFEFF))
            {
                return NotoScriptClass.Arabic;
            }

            if (cp is >= 0x0900 and <= 0x097F)
            {
                return NotoScriptClass.Devanagari;
            }

            // The Han class also covers kana, bopomofo, Hangul, Yi and fullwidth forms, so all of
            // them use the CJK face.
            if (cp is (>= 0x2E80 and <= 0x2EFF)
                or (>= 0x3000 and <= 0x303F)
                or (>= 0x3040 and <= 0x309F)
                or (>= 0x30A0 and <= 0x30FF)
                or (>= 0x3100 and <= 0x312F)
                or (>= 0x3130 and <= 0x318F)
                or (>= 0x31F0 and <= 0x31FF)
                or (>= 0x3400 and <= 0x4DBF)
                or (>= 0x4E00 and <= 0x9FFF)
                or (>= 0xA000 and <= 0xA4CF)
                or (>= 0xAC00 and <= 0xD7AF)
                or (>= 0xF900 and <= 0xFAFF)
                or (>= 0xFF00 and <= 0xFFEF)
                or (>= 0x20000 and <= 0x2FFFF))
            {
                return NotoScriptClass.Han;
            }

            return NotoScriptClass.Latin;
        }
    }
}
