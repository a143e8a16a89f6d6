using System;
using System.Collections.Generic;
using Tabula.SKRenderGraph;

namespace Tabula.SharedObjectMap
{
    // Base of every shared model object: the guid addresses it on both ends of the wire (-1 = not created yet)
    public class GuidObject
    {
        public long __guid = -1;

        // the view class is the model class name + "View", in the same namespace
        public virtual Type GetViewType()
        {
            return GetType().Assembly.GetType(GetType().FullName + "View");
        }

        public IGuidObjectSyncView getView()
        {
            return SharedObjectMap.GetView(this);
        }
    }

    public interface IGuidObjectSyncView
    {
        GuidObject GetModel();
        List<SKObject> GetVisuals();
    }

    public class ConnectionInfo
    {
        // the game module's default port
        public static int DefaultRpcPort = 16100;

        public string server_address = "127.0.0.1";
        public int rpc_port = DefaultRpcPort;
    }
}
