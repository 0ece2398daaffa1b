/*
 * Logs in through LoginForm with the seeded administrator and with bad passwords, and expects an
 * administrator without a linked person to show the username as the full name.
 */
using System.Windows.Forms;
using Xunit;

namespace ZhkhApp.Tests
{
    public class LoginTests
    {
        [Fact]
        public void SeededAdministratorLogsIn()
        {
            var form = TestData.Login("admin", "admin123");
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal("admin", MainForm.CurrentRole);
            Assert.Equal("admin", MainForm.CurrentUserFullName);
        }

        /// <summary>
        /// An empty password gets its own message and a wrong one gets the shared wrong-login
        /// message; neither may set OK.
        /// </summary>
        [Theory]
        [InlineData("", "Введите пароль!")]
        [InlineData("wrong", "Неверное имя пользователя или пароль!")]
        public void BadPasswordIsRefused(string password, string message)
        {
            var form = TestData.Login("admin", password);
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
            Assert.Equal(message, TestData.Field<Label>(form, "lblStatus").Text);
            form.Dispose();
        }
    }
}
