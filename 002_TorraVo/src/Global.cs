using System;
using System.Timers;
using System.Security;
using System.Security.Permissions;

namespace TorraVo
{
    public class Global
    {
        private Global()
        {

        }

        private static Global m_oneAndOnly = new Global();

        public static object syncObject = new Object();

        public static Global GetGlobals()
        {

            return Global.m_oneAndOnly;


        }

        public readonly ObjectIdMap g_Id2Proxy = new ObjectIdMap();
        public readonly ControlIdMap g_ControlId2Proxy = new ControlIdMap();

        public readonly Obj2Jom g_ObjectMapper = new Obj2Jom();
    }
}
