using BrivoVel.Properties;
using Xunit;

namespace BrivoVel.Tests
{
    public class FirstPagesTests
    {
        [Fact]
        public void FirstRunCreatesAnAdminOnlyFromValidFieldsThenOpensTheLogin()
        {
            var app = new App();

            app.Click("save");
            Assert.Equal(Resources.requiredError, app.Text("username_error"));
            Assert.Equal(Resources.requiredError, app.Text("password_error"));

            app.Type("username", "admin");
            app.Type("password", "secret");
            app.Click("save");
            Assert.Equal(Resources.passwordIcorrectError, app.Text("password_error"));

            app.Type("password", "Secret1!");
            app.Type("confirm_password", "Secret2!");
            app.Click("save");
            Assert.Equal(Resources.differentRepeatedPasswordError, app.Text("confirm_password_error"));
            Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM user"));

            app.Type("confirm_password", "Secret1!");
            app.Open("save", "login");
            Assert.Equal("admin", app.Value("username"));
            Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM user WHERE role_id = 1"));
        }

        [Fact]
        public void SignInRefusesWrongPasswordsAndBlockedUsersAndSignsOut()
        {
            var app = new App();
            app.SignInAsFirstAdmin();
            app.Open("menu_logout", "login");

            app.Type("username", "admin");
            app.Type("password", "Wrong1!");
            app.Click("login");
            Assert.Equal(Resources.loginError, app.Text("form_error"));
            app.Type("username", "nobody");
            app.Type("password", "Secret1!");
            app.Click("login");
            Assert.Equal(Resources.loginError, app.Text("form_error"));
            Assert.False(app.Has("menu_logout"));

            app.Scalar("UPDATE user SET status_id = 2");
            app.Type("username", "admin");
            app.Type("password", "Secret1!");
            app.Click("login");
            Assert.Equal(Resources.userBlockedError, app.Text("form_error"));
            Assert.False(app.Has("menu_logout"));
        }
    }
}
