/*
 * Backs the sign-up form for a new customer account. Each input has matching placeholder text and
 * colour properties that Validate fills in to mark invalid fields. Validation stays silent until
 * the first failed SignUp; after that, every input setter re-runs it so the marks update as the
 * user types. SignUp checks the inputs and the terms, calls the security API, shows the reply, and
 * on success stores the new credentials and reference in settings before resetting navigation.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Autofac;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Helpers;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.Model.Helpers;
using Velvobex.Portable.Models;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.UI;
using Velvobex.Portable.Views;

namespace Velvobex.Portable.Model.ViewModel
{
    public class SignUpViewModel : BaseViewModel
    {
        private readonly IPageService _pageService;
        private readonly IConfigurationRepository _configurationRepository;
        /// <summary>
        /// Starts false and is set by the first SignUp that fails validation; it is never cleared.
        /// </summary>
        private bool _validationStarted;

        public SignUpViewModel(ILifetimeScope lifetime) : base(lifetime.Resolve<IDispatcherService>(), lifetime)
        {
            _pageService = lifetime.Resolve<IPageService>();
            PageTitle = "Sign Up";
            _configurationRepository = lifetime.Resolve<IConfigurationRepository>();

            // A chained assignment sets four of the colours to "default". The password colours are
            // not set here and stay null until Validate runs.
            var colour = FullNamePlaceholderColour = CompanyNamePlaceholderColour = "default";
            PhoneNumberPlaceholderColour = EmailPlaceholderColour = colour;

            _termsLink = _configurationRepository.GetAppSettings().TermsLink;
            // An empty value or the literal text "null" from settings is replaced by a fixed terms
            // URL.
            if (string.IsNullOrEmpty(_termsLink) || _termsLink == "null")
            {
                _termsLink = "https://www.velvobex.com/terms-and-conditions-of-service/";
            }
        }

        public override System.Threading.Tasks.Task<PageRedirect> GetNextPage(NavigationDirection mode, string[] parameters)
        {
            // Back navigation into this page turns into a further step back instead of showing the
            // form again.
            if (mode == NavigationDirection.NavigatedBack)
            {
                return System.Threading.Tasks.Task.FromResult(PageRedirect.NavigateBack);
            }

            return base.GetNextPage(mode, parameters);
        }

        private string _email;
        /// <summary>
        /// The input setters raise no change notification; once validation has started they only
        /// re-run Validate, which updates the placeholder properties.
        /// </summary>
        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                if (_validationStarted)
                {
                    Validate();
                }
            }
        }

        private string _emailPlaceholder;
        public string EmailPlaceholder
        {
            get { return _emailPlaceholder; }
            set
            {
                _emailPlaceholder = value;
                RaisePropertyChanged("EmailPlaceholder");
            }
        }

        private string _emailPlaceholderColour;
        public string EmailPlaceholderColour
        {
            get { return _emailPlaceholderColour; }
            set
            {
                _emailPlaceholderColour = value;
                RaisePropertyChanged("EmailPlaceholderColour");
            }
        }

        /// <summary>
        /// Has no placeholders and is not checked by Validate, so changing it never triggers
        /// re-validation.
        /// </summary>
        public string PhoneNumber { get; set; }

        private string _phoneNumberPlaceholder;
        public string PhoneNumberPlaceholder
        {
            get { return _phoneNumberPlaceholder; }
            set
            {
                _phoneNumberPlaceholder = value;
                RaisePropertyChanged("PhoneNumberPlaceholder");
            }
        }

        private string _phoneNumberPlaceholderColour;
        public string PhoneNumberPlaceholderColour
        {
            get { return _phoneNumberPlaceholderColour; }
            set
            {
                _phoneNumberPlaceholderColour = value;
                RaisePropertyChanged("PhoneNumberPlaceholderColour");
            }
        }

        private string _fullName;
        public string FullName
        {
            get { return _fullName; }
            set
            {
                _fullName = value;
                if (_validationStarted)
                {
                    Validate();
                }
            }
        }

        private string _fullNamePlaceholder;
        public string FullNamePlaceholder
        {
            get { return _fullNamePlaceholder; }
            set
            {
                _fullNamePlaceholder = value;
                RaisePropertyChanged("FullNamePlaceholder");
            }
        }

        private string _fullNamePlaceholderColour;
        public string FullNamePlaceholderColour
        {
            get { return _fullNamePlaceholderColour; }
            set
            {
                _fullNamePlaceholderColour = value;
                RaisePropertyChanged("FullNamePlaceholderColour");
            }
        }

        private string _companyName;
        public string CompanyName
        {
            get { return _companyName; }
            set
            {
                _companyName = value;
                if (_validationStarted)
                {
                    Validate();
                }
            }
        }

        private string _companyNamePlaceholder;
        public string CompanyNamePlaceholder
        {
            get { return _companyNamePlaceholder; }
            set
            {
                _companyNamePlaceholder = value;
                RaisePropertyChanged("CompanyNamePlaceholder");
            }
        }

        private string _companyNamePlaceholderColour;
        public string CompanyNamePlaceholderColour
        {
            get { return _companyNamePlaceholderColour; }
            set
            {
                _companyNamePlaceholderColour = value;
                RaisePropertyChanged("CompanyNamePlaceholderColour");
            }
        }

        private string _password;
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                if (_validationStarted)
                {
                    Validate();
                }
            }
        }

        private string _passwordPlaceholder;
        public string PasswordPlaceholder
        {
            get { return _passwordPlaceholder; }
            set
            {
                _passwordPlaceholder = value;
                RaisePropertyChanged("PasswordPlaceholder");
            }
        }

        private string _passwordPlaceholderColour;
        public string PasswordPlaceholderColour
        {
            get { return _passwordPlaceholderColour; }
            set
            {
                _passwordPlaceholderColour = value;
                RaisePropertyChanged("PasswordPlaceholderColour");
            }
        }

        private string _confirmPassword;
        public string ConfirmPassword
        {
            get { return _confirmPassword; }
            set
            {
                _confirmPassword = value;
                if (_validationStarted)
                {
                    Validate();
                }
            }
        }

        private string _confirmPasswordPlaceholder;
        public string ConfirmPasswordPlaceholder
        {
            get { return _confirmPasswordPlaceholder; }
            set
            {
                _confirmPasswordPlaceholder = value;
                RaisePropertyChanged("ConfirmPasswordPlaceholder");
            }
        }

        private string _confirmPasswordPlaceholderColour;
        public string ConfirmPasswordPlaceholderColour
        {
            get { return _confirmPasswordPlaceholderColour; }
            set
            {
                _confirmPasswordPlaceholderColour = value;
                RaisePropertyChanged("ConfirmPasswordPlaceholderColour");
            }
        }

        private bool _termsAccepted;
        /// <summary>
        /// Re-runs Validate when changed, but Validate does not look at this value; SignUp checks
        /// it separately.
        /// </summary>
        public bool TermsAccepted
        {
            get { return _termsAccepted; }
            set
            {
                _termsAccepted = value;
                if (_validationStarted)
                {
                    Validate();
                }
            }
        }

        public ICommand CancelCommand
        {
            get { return new RelayCommand(() => NavigationService.GoBack()); }
        }

        private string _termsLink;

        public ICommand ShowTermsCommand
        {
            get { return new RelayCommand(() => NavigationService.NavigateToUrl(_termsLink)); }
        }

        public ICommand SignUpCommand
        {
            // Cannot execute while a request is in progress. A new command object is returned on
            // each get.
            get { return new RelayCommand(SignUp, () => !IsWorking); }
        }

        /// <summary>
        /// async void, so exceptions after the first await are not returned to the caller.
        /// </summary>
        private async void SignUp()
        {
            // Validate inputs...
            var result = Validate();
            // The result is the name of a field, which is passed to SetFocus rather than shown as
            // a message.
            if (result != null)
            {
                _validationStarted = true;
                _pageService.SetFocus(result);
                return;
            }

            if (!TermsAccepted)
            {
                _pageService.SetFocus("TermsAccepted");
                _pageService.ShowMessage("Please read and accept terms and conditions");
                return;
            }

            // Set before the call, so a failure such as a CustomerId setting that is not a valid
            // Guid is caught below like a server error and clears the busy state.
            IsWorking = true;

            // attempt Cloud Service account registration for new Customer...
            SignUpResponseModel response;
            try
            {
                response = await ServerSecurityApi.RequestSignUp(new RequestSignUpRequest
                {
                    Request = new SignUpRequestModel()
                    {
                        CompanyName = CompanyName, 
                        Email = Email, 
                        Mobile = PhoneNumber, 
                        UserName = FullName,
                        Password = Password,
                        Timestamp = DateTimeOffset.UtcNow,
                        TemplateCustomerId = Guid.Parse(_configurationRepository.GetAppSettings().CustomerId),
                        DeviceInfo = DeviceInfo
                    }
                });
            }
            catch (Exception e)
            {
                logger.Error(e, "Error calling ServerSecurityApi.RequestSignUp. " + e.Message);
                response = new SignUpResponseModel { Message = "Error contacting server" + "\n\n" + e.Message };
            }

            IsWorking = false;
            if (response == null)
            {
                logger.Error(null, "Received empty response from ServerSecurityApi.RequestSignUp");
                response = new SignUpResponseModel { Message = "Error contacting server" };
            }

            // Runs after the message is dismissed; only a successful reply stores settings and
            // resets navigation.
            _pageService.ShowMessage(response.Message, () =>
            {
                if (response.Success)
                {
                    // EnvironmentAwareUserName is written only when the helper's user name differs
                    // from the typed Email.
                    if (Email != EnvironmentUrlHelper.GetUserName(Email))
                    {
                        SettingRepository.SetSetting("EnvironmentAwareUserName", Email);
                    }

                    SettingRepository.SetSetting("SignedUpUser", EnvironmentUrlHelper.GetUserName(Email));
                    SettingRepository.SetSetting("SignedUpUserPassword", Password);
                    SettingRepository.SetSetting("ActivatedCustomerReference", response.ProvisionReference);

                    NavigationService.Reset();
                }
            });
        }

        /// <summary>
        /// Runs every check and updates every placeholder, so all invalid fields are marked at
        /// once. The returned field name is overwritten by each later failure, in the order
        /// Password, Email, CompanyName, FullName. If both the password and the email fail, "Email"
        /// is returned. It returns null when everything passes.
        /// </summary>
        private string Validate()
        {
            string result = null;

            var passwordValidationMessage = ValidationHelper.ValidatePassword(Password, ConfirmPassword, T);

            if (passwordValidationMessage == null)
            {
                // A valid password clears the placeholders of both password fields together.
                ConfirmPasswordPlaceholder = PasswordPlaceholder = null;
                PasswordPlaceholderColour = ConfirmPasswordPlaceholderColour = "default";
            }
            else
            {
                // The password helper's message is lowercased before it is shown as a placeholder.
                PasswordPlaceholder = passwordValidationMessage.ToLowerInvariant();
                PasswordPlaceholderColour = "Red";
                result = "Password";
            }

            if (string.IsNullOrWhiteSpace(Email))
            {
                result = "Email";
                EmailPlaceholder = "email is required";
                EmailPlaceholderColour = "Red";
            }
            else
            {
                string email = Email;
                // As in registration, a value with exactly two backslash-separated parts is
                // checked by its second part only.
                var l = email.Split(new [] {'\\'}, StringSplitOptions.RemoveEmptyEntries);
                if (l.Length == 2)
                {
                    email = l[1];
                }
                if (!Regex.IsMatch(email,
                                   @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z",
                                   RegexOptions.IgnoreCase))
                {
                    result = "Email";
                    EmailPlaceholder = "email address invalid";
                    EmailPlaceholderColour = "Red";
                }
                else
                {
                    EmailPlaceholder = null;
                    EmailPlaceholderColour = "default";
                }
            }

            if (string.IsNullOrWhiteSpace(CompanyName))
            {
                result = "CompanyName";
                CompanyNamePlaceholder = "company name is required";
                CompanyNamePlaceholderColour = "Red";
            }
            else
            {
                CompanyNamePlaceholder = null;
                CompanyNamePlaceholderColour = "default";
            }

            // Checked last, so a missing name takes focus over every earlier failure.
            if (string.IsNullOrWhiteSpace(FullName))
            {
                result = "FullName";
                FullNamePlaceholder = "name is required";
                FullNamePlaceholderColour = "default";
                FullNamePlaceholderColour = "Red";
            }
            else
            {
                FullNamePlaceholder = null;
                FullNamePlaceholderColour = "default";
            }

            return result;
        }
    }
}
