/*
 * Keeps the groups made from Outlook categories, plus one replaceable default group, in a single
 * list, and maps Outlook category color indexes to color values. GetEvents fills the list, swaps
 * the default for each calendar through SetDefaultGroup, and resolves each item's category text
 * with GetGroup. SetDefaultGroup must run before GetGroup, which throws while no default is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        private Group _defaultGroup;

        public Group DefaultGroup
        {
            get { return _defaultGroup; }
        }

        /// <summary>
        /// Removes the previous default before adding the new one, so repeated calls leave one
        /// default group from this method in the list and do not pile up.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(_defaultGroup))
                Remove(_defaultGroup);

            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }

        /// <summary>
        /// Accepts indexes 0 through 25 only. Any other value throws ArgumentOutOfRangeException,
        /// which is not a COMException, so it is not absorbed by the category loop's catch.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0: return ColorHelper.RgbValuesToColor(255, 255, 255);
                case 1: return ColorHelper.RgbValuesToColor(255, 191, 158);
                case 2: return ColorHelper.RgbValuesToColor(255, 207, 240);
                case 3: return ColorHelper.RgbValuesToColor(200, 248, 255);
                case 4: return ColorHelper.RgbValuesToColor(213, 245, 197);
                case 5: return ColorHelper.RgbValuesToColor(255, 238, 128);
                case 6: return ColorHelper.RgbValuesToColor(253, 213, 171);
                case 7: return ColorHelper.RgbValuesToColor(200, 191, 231);
                case 8: return ColorHelper.RgbValuesToColor(196, 188, 150);
                case 9: return ColorHelper.RgbValuesToColor(255, 209, 196);
                case 10: return ColorHelper.RgbValuesToColor(178, 192, 255);
                case 11: return ColorHelper.RgbValuesToColor(178, 217, 171);
                case 12: return ColorHelper.RgbValuesToColor(184, 176, 142);
                case 13: return ColorHelper.RgbValuesToColor(102, 102, 102);
                case 14: return ColorHelper.RgbValuesToColor(105, 105, 105);
                case 15: return ColorHelper.RgbValuesToColor(112, 112, 112);
                case 16: return ColorHelper.RgbValuesToColor(255, 169, 125);
                case 17: return ColorHelper.RgbValuesToColor(196, 188, 243);
                case 18: return ColorHelper.RgbValuesToColor(192, 179, 124);
                case 19: return ColorHelper.RgbValuesToColor(192, 203, 255);
                case 20: return ColorHelper.RgbValuesToColor(207, 191, 54);
                case 21: return ColorHelper.RgbValuesToColor(153, 212, 255);
                case 22: return ColorHelper.RgbValuesToColor(155, 155, 155);
                case 23: return ColorHelper.RgbValuesToColor(181, 151, 151);
                case 24: return ColorHelper.RgbValuesToColor(138, 196, 255);
                case 25: return ColorHelper.RgbValuesToColor(171, 131, 0);
                default: throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
                throw new Exception("GroupsUtil not initialized");

            if (String.IsNullOrEmpty(categories))
                return DefaultGroup;

            // Only the first comma-separated category counts: "Work, Travel" looks up "Work". The
            // match on DisplayName is exact and case-sensitive. Because category groups are added
            // before the default, a category with the calendar's name matches the category group
            // first.
            string category = categories.Split(',').First().Trim();
            Group group = this.FirstOrDefault(o => o.DisplayName == category);

            if (group == null)
                group = DefaultGroup;

            return group;
        }
    }
}
