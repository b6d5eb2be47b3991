/*
 * Holds the client details form as strings, so partial typing is kept as entered, and fills them
 * from the session's user when there is one. Next validates the fields through
 * TryGetClientDetails, then either publishes ClientDetailsEntered or shows the error text.
 * FieldSelected records which field is being typed into and tells listeners through
 * OnFieldSelected.
 */
using System;
using Galroza.Events;
using Galroza.Internal;
using Galroza.Services.Session;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace Galroza.ViewModels
{
    /// <summary>
    ///     The client details screen: a new client's details, or the current client's when editing their profile.
    /// </summary>
    public class NewClientScreenViewModel : BindableBase
    {
        private TypeableClientField _selectedField;
        private string _firstName = "";
        private string _lastName = "";
        private string _gender = "";
        private string _heightFeet = "";
        private string _heightInches = "";
        private string _dobMonth = "";
        private string _dobDay = "";
        private string _dobYear = "";
        private string _errorMessage = "";

        public NewClientScreenViewModel(Session session, IEventAggregator eventAggregator)
        {
            // A null session, or a session without a user, leaves every field empty, as for a new
            // client.
            var user = session?.User;
            if (user != null)
            {
                _firstName = user.FirstName ?? "";
                _lastName = user.LastName ?? "";
                _gender = user.Gender ?? "";
                // Height is held in whole inches, so 70 becomes 5 feet and 10 inches.
                if (user.Height > 0)
                {
                    _heightFeet = (user.Height / 12).ToString();
                    _heightInches = (user.Height % 12).ToString();
                }
                // DateTime.MinValue is treated as no birth date, which leaves the three date
                // fields empty.
                if (user.BirthDate > DateTime.MinValue)
                {
                    // Month and day are zero-padded to two digits, so 3 shows as "03".
                    _dobMonth = user.BirthDate.Month.ToString("00");
                    _dobDay = user.BirthDate.Day.ToString("00");
                    _dobYear = user.BirthDate.Year.ToString();
                }
            }

            BackCommand = new DelegateCommand(() => eventAggregator.GetEvent<BackFromClientDetails>().Publish());
            NextCommand = new DelegateCommand(() =>
            {
                // Success clears any earlier error before publishing. Failure keeps the screen
                // open and shows the reason.
                if (TryGetClientDetails(out var details, out var error))
                {
                    ErrorMessage = "";
                    eventAggregator.GetEvent<ClientDetailsEntered>().Publish(details);
                    return;
                }

                ErrorMessage = error;
            });
            // A null parameter clears the gender instead of storing null.
            GenderCommand = new DelegateCommand<string>(gender => Gender = gender ?? "");
        }

        public event EventHandler<TypeableClientField> OnFieldSelected;

        public DelegateCommand BackCommand { get; }

        public DelegateCommand NextCommand { get; }

        public DelegateCommand<string> GenderCommand { get; }

        public TypeableClientField SelectedField
        {
            get => _selectedField;
            private set => SetProperty(ref _selectedField, value);
        }

        /// <summary>
        /// The property is set first, so OnFieldSelected listeners already see the new
        /// SelectedField.
        /// </summary>
        public void FieldSelected(TypeableClientField field)
        {
            SelectedField = field;
            OnFieldSelected?.Invoke(this, field);
        }

        public string FirstName
        {
            get => _firstName;
            set => SetProperty(ref _firstName, value);
        }

        public string LastName
        {
            get => _lastName;
            set => SetProperty(ref _lastName, value);
        }

        /// <summary>
        ///     "M", "F", or empty when left blank.
        /// </summary>
        public string Gender
        {
            get => _gender;
            set => SetProperty(ref _gender, value);
        }

        public string HeightFeet
        {
            get => _heightFeet;
            set => SetProperty(ref _heightFeet, value);
        }

        public string HeightInches
        {
            get => _heightInches;
            set => SetProperty(ref _heightInches, value);
        }

        public string DobMonth
        {
            get => _dobMonth;
            set => SetProperty(ref _dobMonth, value);
        }

        public string DobDay
        {
            get => _dobDay;
            set => SetProperty(ref _dobDay, value);
        }

        public string DobYear
        {
            get => _dobYear;
            set => SetProperty(ref _dobYear, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        ///     The details as entered: both names are needed; height and date of birth may be left empty, but when given they must be valid.
        /// </summary>
        internal bool TryGetClientDetails(out ClientDetails details, out string error)
        {
            details = default;
            // Names are trimmed, so a name made only of spaces counts as missing, and surrounding
            // spaces are not stored.
            var firstName = FirstName?.Trim() ?? "";
            var lastName = LastName?.Trim() ?? "";
            if (firstName.Length == 0 || lastName.Length == 0)
            {
                error = "Please enter a first and last name.";
                return false;
            }

            int? height = null;
            // Height is checked only when either part has text. An empty part counts as zero, so 6
            // feet with no inches gives 72.
            if (!string.IsNullOrWhiteSpace(HeightFeet) || !string.IsNullOrWhiteSpace(HeightInches))
            {
                // This fails on a negative or non-numeric part, on inches above 11, or on a total
                // of zero. For example, 5 feet 12 inches fails, and so does 0 feet 0 inches.
                if (!TryParseOrZero(HeightFeet, out var feet) || !TryParseOrZero(HeightInches, out var inches)
                    || inches > 11 || feet * 12 + inches <= 0)
                {
                    error = "Please enter a valid height.";
                    return false;
                }
                height = feet * 12 + inches;
            }

            DateTime? birthDate = null;
            // Text in any one date part makes all three parts required.
            if (!string.IsNullOrWhiteSpace(DobMonth) || !string.IsNullOrWhiteSpace(DobDay) || !string.IsNullOrWhiteSpace(DobYear))
            {
                // The checks run in order, so DaysInMonth and the DateTime constructor only ever
                // see a month from 1 to 12 and a year from 1900 to this year. The day is checked
                // against that month, so day 31 in month 4 fails. A date later than today also
                // fails.
                if (!int.TryParse(DobMonth, out var month) || !int.TryParse(DobDay, out var day) || !int.TryParse(DobYear, out var year)
                    || month < 1 || month > 12 || year < 1900 || year > DateTime.Today.Year || day < 1 || day > DateTime.DaysInMonth(year, month)
                    || new DateTime(year, month, day) > DateTime.Today)
                {
                    error = "Please enter a valid date of birth.";
                    return false;
                }
                birthDate = new DateTime(year, month, day);
            }

            // An empty Gender is passed on as null.
            details = new ClientDetails(firstName, lastName, string.IsNullOrEmpty(Gender) ? null : Gender, birthDate, height);
            error = null;
            return true;
        }

        /// <summary>
        /// Blank text counts as zero and succeeds. Any other text must parse to a non-negative
        /// integer.
        /// </summary>
        private static bool TryParseOrZero(string text, out int value)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                value = 0;
                return true;
            }
            return int.TryParse(text, out value) && value >= 0;
        }
    }
}
