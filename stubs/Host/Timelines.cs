// Stand-in for the host's timeline types that the wizard pages use: the wizard page base and its
// state, timelines and their entities, the view's base and command, and the small helpers the pages call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Views
{
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public abstract bool IsLastPage { get; }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> Timelines { get; } = new List<Timeline>();

        public void AddTimeline(Timeline timeline)
        {
            Timelines.Add(timeline);
        }

        public void UpdateTimeline(Timeline timeline)
        {
            Timelines.Remove(timeline);
            Timelines.Add(timeline);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }
}

namespace Finkit.ManicTime.Shared
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private bool canExecute;

        public DelegateCommand(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Logger.Exception(exception);
    }
}

namespace Finkit.ManicTime.Plugins
{
    // Handed in by the host to the Exchange calendar page; the page calls nothing on it.
    public interface IPE
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class Timeline
    {
        public string DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
    }

    // What a plug-in registers to have the host's timeline factory make its timeline class for a name.
    public class TimelineType
    {
        public TimelineType(string name, Type timelineClass)
        {
            Name = name;
            TimelineClass = timelineClass;
        }

        public string Name { get; }
        public Type TimelineClass { get; }
    }

    public class TimelineEntity
    {
        public Timeline Timeline { get; set; }
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : TimelineEntity, new();
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : Timelines.TimelineEntity
    {
        public string DisplayName { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : Timelines.TimelineEntity
    {
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Groups.Group Group { get; set; }
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddOutlookTimeline = "HelpAddOutlookTimeline";
        public const string HelpAddExchangeTimeline = "HelpAddExchangeTimeline";
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public static class Clock
    {
        public static DateTime Now()
        {
            return DateTime.Now;
        }
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    // The stand-in holds no translated texts: every key answers itself.
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;
    }
}
