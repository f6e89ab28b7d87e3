/*
 * Defines the body posted to /auth/credentials and its reply; ClientService.Authenticate sends the
 * device identifier as State and keeps SessionId.
 */
namespace Velvobex.Portable.Model.Api
{
    [Route("/auth/credentials")]
    public class CredentialsAuthenticateRequest : IReturn<CredentialsAuthenticateResponse>
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string State { get; set; }
    }

    public class CredentialsAuthenticateResponse
    {
        public string SessionId { get; set; }
    }
}
