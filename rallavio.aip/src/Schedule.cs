/*
 * Holds a start time and a repeat mode, stores both as an sch XML element, and computes the next
 * run at or after a given moment. Monthly modes step by calendar months, clamping the day to the
 * month's length, and the strict monthly mode keeps advancing until the scheduled day exists. The
 * other repeat modes add whole multiples of a fixed Step to the start time.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;
using System.Linq;

namespace rallavio.aip
{
    public class Schedule
    {
        /// <summary>
        /// Values start at 1 and are what the m attribute stores.
        /// </summary>
        public enum RepeatMode
        {
            [Description("не повторять")]
            OneTime = 1,
            [Description("каждую минуту")]
            EveryMinute = 2,
            [Description("каждый час")]
            EveryHour = 3,
            [Description("каждый день")]
            EveryDay = 4,
            [Description("каждую неделю")]
            EveryWeek = 5,
            [Description("каждый месяц")]
            EveryMonth = 6,
            [Description("каждый месяц строго в указанный день")]
            EveryMonthStrict = 7
        }

        public RepeatMode Mode { get; set; }

        public DateTime Time { get; set; }

        /// <summary>
        /// XML расписания
        /// </summary>
        public XElement XML
        {
            get
            {
                // Mode is saved as its integer value in attribute m and Time in attribute t.
                return new XElement("sch", new[]
                    {
                        new XAttribute("m", (int)Mode),
                        new XAttribute("t", Time)
                    });
            }
            set
            {
                // Both attributes are read with LINQ to XML explicit conversions, which throw when
                // an attribute is missing or cannot be parsed.
                Mode = (RepeatMode)(int)value.Attribute("m");
                Time = (DateTime)value.Attribute("t");
            }
        }

        public TimeSpan Step
        {
            get
            {
                switch (Mode)
                {
                    case RepeatMode.EveryMinute:
                        return TimeSpan.FromMinutes(1);

                    case RepeatMode.EveryHour:
                        return TimeSpan.FromHours(1);

                    case RepeatMode.EveryDay:
                        return TimeSpan.FromDays(1);

                    case RepeatMode.EveryWeek:
                        return TimeSpan.FromDays(7);

                    case RepeatMode.EveryMonth:
                        // Monthly modes report an approximate 30 days; calcNext does not use Step
                        // for them.
                        return TimeSpan.FromDays(30);

                    case RepeatMode.EveryMonthStrict:
                        return TimeSpan.FromDays(30);

                    default:
                        // OneTime and any undefined mode have no step.
                        return TimeSpan.MaxValue;
                }
            }
        }

        public DateTime? calcNext(DateTime dtNow_)
        {
            DateTime? result = null;

            // A moment not after Time yields Time; a OneTime schedule yields Time even when it
            // lies in the past.
            if (dtNow_ <= Time || Mode == RepeatMode.OneTime)
                result = Time;
            else
            {
                if (Mode != RepeatMode.OneTime)
                {
                    var strict = Mode == RepeatMode.EveryMonthStrict;

                    //для режима EveryMonthStrict вычисляем дату следующего повтора на основе расписания как для EveryMonth
                    //но затем проверяем, чтоб день месяца оставался таким же, как в расписании

                    if (Mode == RepeatMode.EveryMonth || strict)
                    {
                        int nDaysInMonth = DateTime.DaysInMonth(dtNow_.Year, dtNow_.Month);
                        // Candidate in the current month: the day of Time, clamped to the month's
                        // length, plus Time's time of day.
                        result = new DateTime(dtNow_.Year, dtNow_.Month, Math.Min(Time.Day, nDaysInMonth)).Add(Time.TimeOfDay);
                        // A strict schedule also moves on from a date clamped to a short month.
                        if (result < dtNow_ || (strict && result.Value.Day != Time.Day))
                        {
                            do
                            {
                                // Example: Time Jan 31 10:00, now Apr 15. April's candidate is Apr
                                // 30 10:00, which EveryMonth returns, but strict mode advances:
                                // AddMonths gives May 30, which is rebuilt as May 31 10:00 and
                                // ends the loop.
                                result = result.Value.AddMonths(1);
                                if (result.Value.Day != Time.Day) //случай, если день расписания больше количества дней в месяце
                                {
                                    nDaysInMonth = DateTime.DaysInMonth(result.Value.Year, result.Value.Month);
                                    result = new DateTime(result.Value.Year, result.Value.Month, Math.Min(Time.Day, nDaysInMonth)).Add(Time.TimeOfDay);
                                }
                            } while (strict && result.Value.Day != Time.Day);
                        }
                    }
                    else
                    {


                        // Example: Time 08:00, hourly, now 10:30. 150 elapsed minutes over 60 is
                        // 2.5, truncated to 2, plus one gives 3 steps, so 11:00. A moment exactly
                        // on a step, such as 10:00, also moves on to the next step.
                        result = Time.Add(TimeSpan.FromMinutes(((int)(dtNow_.Subtract(Time).TotalMinutes / Step.TotalMinutes) + 1) * Step.TotalMinutes));
                    }
                }
            }
            return result;
        }
    }
}
