/*
 * Plain record carrying one raised event's source proxy, its handler, arguments and an
 * AutoResetEvent for waiting on it.
 */
using System;

namespace TorraVo
{
    public class EventData
    {
        public CDotNetObject obj;
        public EventHandler eventHandler;
        public String eventName;
        public Int32 id;
        public Boolean guiEvent;
        public object [] args;
        public System.Threading.AutoResetEvent autoResetEvent;
    }
}
