namespace Evergreen.Core
{
    /// <param name="Title">The title of the notice</param>
    /// <param name="Text">Body text of the notice</param>
    /// <param name="Problem">Whether it's a notice or an error</param>
    /// <param name="Page">Page the notice is meant for</param>
    public sealed record Notice(string Title, string Text, bool Problem, string Page);
}
