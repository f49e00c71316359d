/*
 * Russian number-agreement helpers that pick the noun form for days, weeks, months and years, and
 * turn a TimeSpan into a rough phrase of one or two units; the DEBUG-only test methods print
 * sample values.
 */
using System;
using System.Diagnostics;

namespace rallavio.utils
{
    public static class numtext
    {
        public static String days(int n)
        {
            int n10 = n % 10;
            // Russian plural rule on the last two digits: 5 to 20 take the genitive plural, so 111 to
            // 114 give "дней"; else a last digit 1 takes the singular (21 and 121 give "день"), 2 to 4
            // the paucal, 0 or 5 to 9 the genitive plural.
            return n % 100 >= 5 && n % 100 <= 20 ? "дней" : n10 == 1 ? "день" : (n10 >= 2 && n10 <= 4 ? "дня" : "дней");
        }

        public static String weeks(int n)
        {
            // Uses the same plural rule as days, applied to weeks; months and years below use it
            // too.
            int n10 = n % 10;
            return n % 100 >= 5 && n % 100 <= 20 ? "недель" : n10 == 1 ? "неделя" : (n10 >= 2 && n10 <= 4 ? "недели" : "недель");
        }

        public static String months(int n)
        {
            int n10 = n % 10;
            return n % 100 >= 5 && n % 100 <= 20 ? "месяцев" : n10 == 1 ? "месяц" : (n10 >= 2 && n10 <= 4 ? "месяца" : "месяцев");
        }

        public static String years(int n)
        {
            int n10 = n % 10;
            return n % 100 >= 5 && n % 100 <= 20 ? "лет" : n10 == 1 ? "год" : (n10 >= 2 && n10 <= 4 ? "года" : "лет");
        }

        public static String weakPeriod(TimeSpan time_)
        {
            // Months are estimated as days*12/365, and wm is the weeks left after m months counted
            // as 365/84 weeks each; more than three leftover weeks round up to the next month.
            int d = (int)time_.TotalDays;
            int w = d / 7;
            int dw = d - (w * 7);
            int m = d * 12 / 365;
            int wm = w - ((m * 365) / (7 * 12));
            if (wm > 3) { ++m; wm -= 4; }
            int y = m / 12;
            int ym = m - (y * 12);

            // The largest unit that fits comes first, followed by the next smaller remainder if it
            // is not zero: 10 days gives "1 неделя и 3 дня", 45 gives "1 месяц и 2 недели", 28
            // rounds to "1 месяц", and 400 gives "1 год и 1 месяц".
            return d < 7 ? String.Format("{0} {1}", d, days(d)) : (
                (w < 4) ? String.Format("{0} {1}{2}{3}{4}{5}", w, weeks(w), dw == 0 ? "" : " и ", dw == 0 ? "" : dw.ToString(), dw == 0 ? "" : " ", dw == 0 ? "" : days(dw)) :
                    (
                        (m < 12) ?
                            String.Format("{0} {1}{2}{3}{4}{5}", m, months(m), wm == 0 ? "" : " и ", wm == 0 ? "" : wm.ToString(), wm == 0 ? "" : " ", wm == 0 ? "" : weeks(wm)) :
                            String.Format("{0} {1}{2}{3}{4}{5}", y, years(y), ym == 0 ? "" : " и ", ym == 0 ? "" : ym.ToString(), ym == 0 ? "" : " ", ym == 0 ? "" : months(ym))
                    )
                );
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to these methods from builds without the DEBUG
        /// symbol.
        /// </summary>
        [Conditional("DEBUG")]
        public static void testDays()
        {
            for (int i = 0; i < 100; ++i)
                Debug.WriteLine(String.Format("{0} {1}", i, days(i)));
        }

        [Conditional("DEBUG")]
        public static void testWeeks()
        {
            for (int i = 0; i < 40; ++i)
                Debug.WriteLine(String.Format("{0} {1}", i, weeks(i)));
        }

        [Conditional("DEBUG")]
        public static void testMonths()
        {
            for (int i = 0; i < 40; ++i)
                Debug.WriteLine(String.Format("{0} {1}", i, months(i)));
        }

        [Conditional("DEBUG")]
        public static void testYears()
        {
            for (int i = 0; i < 40; ++i)
                Debug.WriteLine(String.Format("{0} {1}", i, years(i)));
        }

        [Conditional("DEBUG")]
        public static void testWeakPeriod()
        {
            var rnd = new Random();
            for (int i = 0; i < 100; ++i)
            {
                // Random spans of 0 to 99 whole days.
                var t = new TimeSpan(rnd.Next(100), 0, 0, 0, 0);
                Debug.WriteLine("{0}: {1}", t, weakPeriod(t));
            }
        }
    }
}
