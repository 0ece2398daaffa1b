namespace ZhkhApp
{
    // Данные сеанса: заполняются LoginForm после входа, читаются всеми формами
    public static class MainForm
    {
        public static int CurrentUserId;
        public static string CurrentRole;
        public static string CurrentUserFullName;
        public static string CurrentUsername;
        public static string ConnectionString;
    }
}
