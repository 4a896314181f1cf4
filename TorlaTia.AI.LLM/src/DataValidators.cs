/*
 * Checks of identifiers that the models' answers are trusted with: a Czech company ID (IČO) and an
 * ISO 639-1 language code.
 */
using System.Text.RegularExpressions;

namespace TorlaTia.Util
{
    public static class DataValidators
    {
        static readonly HashSet<string> iso639_1 = new(("aa ab ae af ak am an ar as av ay az ba be bg bh bi bm bn bo br bs ca ce ch co cr cs cu cv cy "
            + "da de dv dz ee el en eo es et eu fa ff fi fj fo fr fy ga gd gl gn gu gv ha he hi ho hr ht hu hy hz ia id ie ig ii ik io is it iu "
            + "ja jv ka kg ki kj kk kl km kn ko kr ks ku kv kw ky la lb lg li ln lo lt lu lv mg mh mi mk ml mn mr ms mt my na nb nd ne ng nl nn no "
            + "nr nv ny oc oj om or os pa pi pl ps pt qu rm rn ro ru rw sa sc sd se sg si sk sl sm sn so sq sr ss st su sv sw ta te tg th ti tk tl "
            + "tn to tr ts tt tw ty ug uk ur uz ve vi vo wa wo xh yi yo za zh zu").Split(' '));

        /// <summary>
        /// Eight digits whose last is the check digit of the first seven weighted 8 down to 2: the
        /// remainder r of the sum by 11 gives 1 for 0, 0 for 1, else 11 - r.
        /// </summary>
        public static bool CheckCZICO(string ico)
        {
            ico = ico?.Trim();
            if (string.IsNullOrEmpty(ico) || !Regex.IsMatch(ico, @"^\d{8}$"))
                return false;

            int sum = 0;
            for (int i = 0; i < 7; i++)
                sum += (ico[i] - '0') * (8 - i);
            int r = sum % 11;
            int check = r == 0 ? 1 : r == 1 ? 0 : 11 - r;
            return ico[7] - '0' == check;
        }

        public static bool IsIso639LanguageCode(string code)
        {
            return code != null && iso639_1.Contains(code);
        }
    }
}
