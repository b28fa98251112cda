namespace EldaNex.Services.Model
{
    /// <summary>
    /// The signed-in account as the web service reports it.
    /// </summary>
    public class UserInfo
    {
        public string Email { get; set; }
        public bool EmailConfirmed { get; set; }
    }
}
