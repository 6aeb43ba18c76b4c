// Stand-in for the tray icon library Hardcodet.NotifyIcon.Wpf, which no registry here serves: hands on to H.NotifyIcon.Wpf.
namespace Hardcodet.Wpf.TaskbarNotification
{
	public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
	{
		// Shows the icon at once, as Hardcodet's TaskbarIcon does, without waiting to join a visual tree.
		public TaskbarIcon()
		{
			ForceCreate(false);
		}
	}
}
