/*
 * Numeric question whose answer may be null, meaning N/A. Severity comes from a list of
 * SeverityRange values. Each range yields its severity when the answer falls inside its inclusive
 * bounds, and the highest result wins. A null bound is treated as open, with double.MinValue or
 * double.MaxValue in its place.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DrataNix.Api.Model
{
    public class ChecklistNumberQuestionConfiguration : ChecklistQuestionWithAllowNAConfiguration<double?>
    {
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        /// <summary>
        /// Starts empty, so an answer checked against no ranges scores None.
        /// </summary>
        public List<SeverityRange> SeverityRanges { get; set; } = new List<SeverityRange>();
        public byte SkipAhead { get; set; }

        public override string ConvertAnswerToString(double? answer)
        {
            if (!answer.HasValue)
            {
                return NAString;
            }

            return answer.Value.ToString();
        }

        public override Enums.ChecklistSeverityFlags GetSeverityForAnswer(double? answer)
        {
            var severity = Enums.ChecklistSeverityFlags.None;
            if (answer.HasValue)
            {
                foreach (var severityRange in SeverityRanges)
                {
                    // Compares by byte value, so the result depends on the numeric order of the
                    // severity enum; for example, answer 7 with ranges 0 to 10 and 5 to 20 matches
                    // both and takes whichever of their severities has the larger value.
                    severity = (Enums.ChecklistSeverityFlags)Math.Max((byte)severity, (byte)severityRange.GetSeverityForAnswer(answer.Value));
                }
            }
            return severity;
        }

        public struct SeverityRange
        {
            public readonly double? MinValue;
            public readonly double? MaxValue;
            public readonly Enums.ChecklistSeverityFlags Severity;

            public SeverityRange(double? minValue, double? maxValue, Enums.ChecklistSeverityFlags severity)
            {
                // Null bounds become the widest doubles so that the order check below works, and a
                // range with both bounds null is accepted.
                double min = minValue.GetValueOrDefault(double.MinValue);
                double max = maxValue.GetValueOrDefault(double.MaxValue);
                if (min > max)
                {
                    // Thrown, for example, for min 10 with max 5.
                    throw new ArgumentException(string.Format("{0} of {1} exceeds {2} of {3}",
                        nameof(minValue), minValue, nameof(maxValue), maxValue), nameof(MinValue));
                }

                MinValue = minValue;
                MaxValue = maxValue;
                Severity = severity;
            }

            public Enums.ChecklistSeverityFlags GetSeverityForAnswer(double answer)
            {
                // range conditions not defined
                if (!MinValue.HasValue && !MaxValue.HasValue)
                {
                    return Enums.ChecklistSeverityFlags.None;
                }

                // Bounds are inclusive: range 5 to 10 matches 5 and 10 but not 10.5; a NaN answer
                // fails both tests and gives None.
                double min = MinValue.GetValueOrDefault(double.MinValue);
                double max = MaxValue.GetValueOrDefault(double.MaxValue);
                return answer >= min && answer <= max
                    ? Severity
                    : Enums.ChecklistSeverityFlags.None;
            }

            public override string ToString()
            {
                // Text forms: "5 to 10 = X", "over 5 = X" when only a minimum is set, and "under
                // 10 = X" otherwise.
                if (MinValue.HasValue && MaxValue.HasValue)
                {
                    return string.Format("{0} to {1} = {2}", MinValue, MaxValue, Severity);
                }
                else if (MinValue.HasValue)
                {
                    return string.Format("over {0} = {1}", MinValue, Severity);
                }
                else
                {
                    return string.Format("under {0} = {1}", MaxValue, Severity);
                }
            }
        }
    }
}
