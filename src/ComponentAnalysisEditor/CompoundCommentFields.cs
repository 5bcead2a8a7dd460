/*
 * Maps 1-based comment-field numbers onto CompoundData. Field 1 is Comment, field 2 is Comment2,
 * field 3 is Status, and field 4 and above index into AdditionalComments at (field − 4). Name
 * gives the label for a field, Get reads its text, and Set writes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;

namespace ComponentAnalysisEditor
{
    public static class CompoundCommentFields
    {
        /// <summary>
        /// Fields 1 to 3 are the fixed fields.
        /// </summary>
        public const int VisibleCount = 3;

        /// <summary>
        /// For example, 1 gives "Comment", 2 gives "Comment2", 3 gives "Status" and 5 gives
        /// "Comment5". Zero or a negative number throws.
        /// </summary>
        public static string Name(int index)
        {
            if (index < 1)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            if (index == 3)
            {
                return "Status";
            }

            return "Comment" + (index == 1 ? "" : index.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Missing data never throws: a null data object or an absent list entry gives "".
        /// </summary>
        public static string Get(CompoundData data, int index)
        {
            if (data == null)
            {
                return "";
            }

            if (index == 1)
            {
                return data.Comment ?? "";
            }

            if (index == 2)
            {
                return data.Comment2 ?? "";
            }

            if (index == 3)
            {
                return data.Status;
            }

            // Field 4 maps to element 0. Zero or a negative field gives a negative index and
            // returns "".
            int additionalIndex = index - 4;
            if (additionalIndex < 0 || data.AdditionalComments == null || additionalIndex >= data.AdditionalComments.Count)
            {
                return "";
            }

            return data.AdditionalComments[additionalIndex] ?? "";
        }

        /// <summary>
        /// A null data object is ignored, and a null value is stored as "".
        /// </summary>
        public static void Set(CompoundData data, int index, string value)
        {
            if (data == null)
            {
                return;
            }

            value = value ?? "";
            if (index == 1)
            {
                data.Comment = value;
                return;
            }

            if (index == 2)
            {
                data.Comment2 = value;
                return;
            }

            // Status cannot be written through this method; field 3 is silently skipped.
            if (index == 3)
            {
                return;
            }

            // Fields 1 to 3 have already returned, so only zero or a negative number reaches this
            // throw.
            if (index < 4)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            if (data.AdditionalComments == null)
            {
                data.AdditionalComments = new List<string>();
            }

            int additionalIndex = index - 4;
            // The list is padded with empty strings up to the target. For example, setting field 6
            // on an empty list adds three "" entries and then overwrites element 2.
            while (data.AdditionalComments.Count <= additionalIndex)
            {
                data.AdditionalComments.Add("");
            }

            data.AdditionalComments[additionalIndex] = value;
        }
    }
}
