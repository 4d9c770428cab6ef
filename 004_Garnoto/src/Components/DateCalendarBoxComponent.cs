/*
 * Maps a date calendar box's day header settings to one of three header modes and stores the mode
 * under "daynameformat" for the view.
 */
using Castle.MonoRail.Framework;
using eDocument.Controls;
using System.Web.UI.WebControls;

namespace Garnoto.Components
{
    [ViewComponentDetails("DateCalendarBox")]
    public class DateCalendarBoxComponent : ViewerComponent
    {
        private enum DayHeader
        {
            SHOW_HEADER_NONE,
            SHOW_HEADER_SHORT,
            SHOW_HEADER_LONG
        }

        [ViewComponentParam("datecalendar", Required = true)]
        public DateCalendarBox DateCalendarBox { get; set; }

        public override void Render()
        {
            // When the header is hidden, DayNameFormat is ignored; the four abbreviated formats
            // map to the short header, and any other value maps to the long one.
            if (!DateCalendarBox.ShowDayHeader)
                PropertyBag["daynameformat"] = DayHeader.SHOW_HEADER_NONE;
            else if (DateCalendarBox.DayNameFormat == DayNameFormat.FirstLetter
                || DateCalendarBox.DayNameFormat == DayNameFormat.Short
                || DateCalendarBox.DayNameFormat == DayNameFormat.Shortest
                || DateCalendarBox.DayNameFormat == DayNameFormat.FirstTwoLetters)
                PropertyBag["daynameformat"] = DayHeader.SHOW_HEADER_SHORT;
            else
                PropertyBag["daynameformat"] = DayHeader.SHOW_HEADER_LONG;
        }
    }
}
