using Velleza;

namespace Calrario.Module
{
    /// <summary>
    /// A notification panel; its layout binds {Info} (Notification.NotificationParams).
    /// </summary>
    public class NotificationModule : Group2D, IBindingContext
    {
        public Binding Info = new Binding();

        public void SetInfo(Dynamic info)
        {
            Info.Value = info;
        }
    }
}
