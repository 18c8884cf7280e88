/*
 * Code-behind for the Outlook calendar wizard view; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : UserControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
