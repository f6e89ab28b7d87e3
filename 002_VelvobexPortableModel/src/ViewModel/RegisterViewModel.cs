/*
 * Backs the account registration form. RegisterCommand checks the inputs with Validate, builds a
 * request whose mobile number comes from ConstructPhoneNumber, and calls the security API. A
 * thrown exception or a null reply becomes a response carrying an error message, so a single
 * message box always reports the outcome. Only after that box closes, and only on success, does
 * the page move on to ConfirmRegister.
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
using Velvobex.Portable.UI;
using Velvobex.Portable.Views;

namespace Velvobex.Portable.Model.ViewModel
{
    public class RegisterViewModel : BaseViewModel
    {
        /// <summary>
        /// Resolved once in the constructor from the same lifetime scope passed to the base class.
        /// </summary>
        private readonly IPageService _pageService;

        public RegisterViewModel(ILifetimeScope lifetime)
            : base(lifetime.Resolve<IDispatcherService>(), lifetime)
        {
            _pageService = lifetime.Resolve<IPageService>();
            PageTitle = "Register";
        }

        public override System.Threading.Tasks.Task<PageRedirect> GetNextPage(NavigationDirection mode, string[] parameters)
        {
            // Back navigation into this page turns into a further step back, so the page is not
            // shown again; other directions defer to the base class.
            if (mode == NavigationDirection.NavigatedBack)
            {
                return System.Threading.Tasks.Task.FromResult(PageRedirect.NavigateBack);
            }

            return base.GetNextPage(mode, parameters);
        }

        /// <summary>
        /// Empty overrides that do not call base, so the base data-binding and menu setup do not
        /// run for this page.
        /// </summary>
        protected override void OnDataBound()
        {
        }

        protected override void OnConfigureMenu()
        {
        }

        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string PhoneNumberCountryCode { get; set; }
        public string Password { get; set; }
        public string PasswordConfirm { get; set; }
        public string FullName { get; set; }

        public ICommand RegisterCommand
        {
            get { return new RelayCommand(async () =>
            {
                // Validate inputs...
                var result = Validate();

                // Validate returns the first failing message, or null; the first failure is shown
                // and nothing is sent.
                if (result != null)
                {
                    _pageService.ShowMessage(result);
                    return;
                }

                IsWorking = true;

                var fullMobileNumber = ConstructPhoneNumber();

                // Construct request...
                var request = new RegisterRequestModel
                                  {
                                      Password = Password,
                                      Email = Email,
                                      UserName = FullName,
                                      Mobile = fullMobileNumber,
                                      Timestamp = DateTimeOffset.UtcNow
                                  };

                RegisterResponseModel response;
                try
                {
                    response = await ServerSecurityApi.RequestAccount(new RequestAccountRequest
                    {
                        Request = request
                    });
                }
                catch(Exception e)
                {
                    logger.Error(e, "Error calling ServerSecurityApi.RequestAccountRequest. " + e.Message);
                    response = new RegisterResponseModel { Message = T["RegisterUser_ErrorContactingServer|Error contacting server"] + "\n\n" + e.Message };
                }

                // Cleared before the null check, so the busy state ends on success, on an
                // exception and on an empty reply alike.
                IsWorking = false;
                if (response == null)
                {
                    logger.Error(null, "Received empty response from ServerSecurityApi.RequestAccountRequest");
                    response = new RegisterResponseModel { Message = T["RegisterUser_ErrorContactingServer|Error contacting server"] };
                }
                // The callback runs when the message is dismissed. Navigation passes the
                // activation link id and the Email, or the built mobile number when Email is null.
                _pageService.ShowMessage(response.Message,
                    () =>
                    {
                        if (response.Success)
                        {
                            if (request.Email != Email)
                            {
                                SettingRepository.SetSetting("EnvironmentAwareUserName", Email);
                            }
                            NavigationService.Navigate("ConfirmRegister", response.ActivationLinkId.ToString(), Email ?? fullMobileNumber);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Returns null when no phone number was typed. Otherwise it prefixes "+" and the country
        /// code and strips leading zeros from the number: code "44" and "0123456" give "+44123456".
        /// </summary>
        private string ConstructPhoneNumber()
        {
            // Formulate correct mobile number...
            if (string.IsNullOrWhiteSpace(PhoneNumber))
                return null;
            var fullMobileNumber = "+" + PhoneNumberCountryCode + PhoneNumber.TrimStart('0');
            return fullMobileNumber;
        }

        /// <summary>
        /// Validates data in the form
        /// </summary>
        private string Validate()
        {
            // At least one contact route is required: an email or a phone number.
            if (string.IsNullOrWhiteSpace(Email) && string.IsNullOrWhiteSpace(PhoneNumber))
            {
                return T["RegisterUser_EmailOrMobileRequiredValidationMessage|Please enter email address or mobile phone number"];
            }

            // Email is specified, check it looks valid.
            if (!string.IsNullOrWhiteSpace(Email))
            {
                string email = Email;
                var l = email.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);
                if (l.Length == 2)
                {
                    email = l[1];
                }
                if (!Regex.IsMatch(email,
                                   @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z",
                                   RegexOptions.IgnoreCase))
                {
                    return T["RegisterUser_MalformedEmailValidationMessage|This doesn't look like email address"];
                }
            }

            // Phone number specified, check it has a country code.
            if (!string.IsNullOrEmpty(PhoneNumber))
            {
                // A phone number needs a country code that parses as an int; the number itself is
                // not checked here.
                if (string.IsNullOrEmpty(PhoneNumberCountryCode))
                {
                    return T["RegisterUser_CountryCodeRequiredValidationMessage|Mobile phone country code is required"];
                }
                int i;
                if (!int.TryParse(PhoneNumberCountryCode, out i))
                {
                    return T["RegisterUser_CountryCodeInvalidValidationMessage|Invalid phone country code"];
                }
            }

            if(string.IsNullOrWhiteSpace(FullName))
            {
                return T["RegisterUser_FirstNameRequiredValidationMessage|Please enter name"];
            }

            // Last check. The helper's result, a message or null, becomes the result of the whole
            // validation.
            return ValidationHelper.ValidatePassword(Password, PasswordConfirm, T);
        }

        public ICommand CancelCommand
        {
            get { return new RelayCommand(() => NavigationService.GoBack()); }
        }
    }
}
