namespace ZendeNex
{
    public static class PxUser
    {
        /// <summary>
        /// Takes the visitor to the users' settings page, which returns to this page.
        /// </summary>
        public static void Settings()
        {
            BrowserUser.Relink(Uri.AddPair(Uri.Join(Project.Config.SessionPath, "settings.php"), "return", Project.Config.PageUrl));
        }
    }
}
