/*
 * Defines the callback signatures through which Listener passes each HTTP action to the parts of
 * the program that queue tasks, manage timers, read the machine code, verify features and manage
 * web backups.
 */
using Timing;
using WebAutoBack;

namespace Community
{
    public delegate void QueueIn(Task pTask);
    public delegate string GetQueueSituation();
    public delegate string GetQueueSituationByName(string pName);
    public delegate void Cancel(string pName);
    public delegate int AddTimer(UserTimer pUserTimer);
    public delegate int DeleteTimer(int pId, string pWebId);
    public delegate string ViewTimer(int pId, string pWebId);
    public delegate string GetMCode();
    public delegate void WebBackUp(WebSite pWebSite);
    public delegate string ViewWebBackUp(string pWebPath);
    public delegate bool Verify(string pName);
}
