// Stand-in for the host's API: translation, help topics, menu order and the add-timeline wizard's
// base. The wizard and its views need WPF and a window host; here they compile but are not run.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>Holds no texts: every key is answered by itself.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class PluginOrder
    {
        public const int ExchangeCalendarTimeline = 100;
        public const int GoogleCalendarTimeline = 110;
        public const int OutlookCalendarTimeline = 120;
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private bool canExecute;

        public DelegateCommand(Action execute) => this.execute = execute;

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

        public void Execute() => execute();

        bool ICommand.CanExecute(object parameter) => CanExecute;

        void ICommand.Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public Timeline AddedTimeline { get; private set; }

        public void AddTimeline(Timeline timeline) => AddedTimeline = timeline;

        public void UpdateTimeline(Timeline timeline) => EditedTimeline = timeline;
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public TState State { get; set; }
        public Window WindowHost { get; set; }
        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class ViewHelper
    {
        public static void ShowMessage(Window owner, string message, string title, MessageButtons buttons) =>
            MessageBox.Show(owner, message, title);

        public static void ShowError(Window owner, Exception error)
        {
            if (error != null)
                MessageBox.Show(owner, error.Message);
        }
    }

    public class ViewControl : System.Windows.Controls.UserControl
    {
    }
}
