using Xunit;

namespace Velvobex.Tests.Jobs
{
    [Collection("Jobs")]
    public class SetUpJobs
    {
        private readonly ServerFixture _server;

        public SetUpJobs(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void Start_ProvisionsFromTheSettings_SyncsAndReachesHomeAfterLogIn()
        {
            using (var app = new AppSession(_server))
            {
                app.LogIn();
                app.WaitFor("Welcome to Demo Field Services", 120);
            }
        }
    }
}
