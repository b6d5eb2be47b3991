/*
 * Holds the state of an embedded browser page. It exposes a URL and title for binding, plus
 * optional skip and back callbacks whose presence drives button visibility. It also has a hook
 * that forwards browser exceptions through OnException, filtered by _browserExceptionOptions.
 */
using System;
using Galroza.Util;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;
using Prism.Commands;

namespace Galroza.ViewModels
{
    public class BrowserViewModel : BindableBase, IExceptionHappened
    {
        private Action _skipAction;
        private Action _backAction;
        private readonly ConditionallyNotifyOptions _browserExceptionOptions;
        
        private string _url = string.Empty;
        private string _title = string.Empty;
        private string _skipLabel = string.Empty;

        public BrowserViewModel()
        {
            // Both commands are always executable and do nothing while the matching action is
            // null.
            SkipCommand = new DelegateCommand(() => { SkipAction?.Invoke(); });
            BackCommand = new DelegateCommand(() => { BackAction?.Invoke(); });

            _browserExceptionOptions = new ConditionallyNotifyOptions(5);
        }

        public string Url
        {
            get => _url;
            set
            {
                _url = value;
                // Notifies on every assignment, even when the value is unchanged.
                NotifyPropertyChanged(nameof(Url));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                NotifyPropertyChanged(nameof(Title));
            }
        }

        public Action SkipAction
        {
            // The getter is private, so outside code can replace the callback but can only run it
            // through SkipCommand.
            private get => _skipAction;
            set
            {
                _skipAction = value;

                // Notifies the derived SkipVisible rather than SkipAction; BackAction below does
                // the same for BackVisible.
                NotifyPropertyChanged(nameof(SkipVisible));
            }
        }

        public Action BackAction
        {
            private get => _backAction;
            set
            {
                _backAction = value;

                NotifyPropertyChanged(nameof(BackVisible));
            }
        }

        public bool SkipVisible => SkipAction != null;

        public bool BackVisible => BackAction != null;

        public DelegateCommand SkipCommand { get; set; }

        public DelegateCommand BackCommand { get; set; }

        public string SkipLabel
        {
            get => _skipLabel;
            set
            {
                _skipLabel = value;
                NotifyPropertyChanged(nameof(SkipLabel));
            }
        }

        /// <summary>
        /// Wraps the exception with a fixed message and hands a factory plus
        /// _browserExceptionOptions to RaiseConditionally, which decides whether OnException fires.
        /// </summary>
        public void ExceptionHappened(Exception e)
        {
            OnException.RaiseConditionally(this,
                () => new NotifyExceptionEventArgs("Exception Happened in the Embedded Browser", e), _browserExceptionOptions);
        }

        public event EventHandler<NotifyExceptionEventArgs> OnException;
    }
}
