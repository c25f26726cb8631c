// Stand-in for Visual Studio's COM objects: answers an interface with one handler per member that the
// code calls, and throws NotImplementedException for the rest. A handler sets out arguments in aArgs.
namespace DevEnv
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;

    public delegate object Member(object[] aArgs);

    public class Members : Dictionary<string, Member>
    {
    }

    public class VsObject : RealProxy, IRemotingTypeInfo
    {
        readonly Members fMembers;
        readonly object fTag;

        VsObject(Type aType, Members aMembers, object aTag) : base(aType)
        {
            fMembers = aMembers;
            fTag = aTag;
        }

        public static T Create<T>(Members aMembers, object aTag = null)
        {
            return (T)new VsObject(typeof(T), aMembers, aTag).GetTransparentProxy();
        }

        public static object TagOf(object aObject)
        {
            return ((VsObject)RemotingServices.GetRealProxy(aObject)).fTag;
        }

        public string TypeName { get; set; }

        // Casts to other interfaces hold where a handler answers one of their members.
        public bool CanCastTo(Type aType, object aObject)
        {
            return aType.IsAssignableFrom(GetProxiedType()) || aType.GetMethods().Any(aMethod => fMembers.ContainsKey(aMethod.Name));
        }

        public override IMessage Invoke(IMessage aMessage)
        {
            var lCall = (IMethodCallMessage)aMessage;
            Member lMember;
            if (!fMembers.TryGetValue(lCall.MethodName, out lMember))
                return new ReturnMessage(new NotImplementedException(lCall.MethodName), lCall);
            object[] lArgs = lCall.Args;
            return new ReturnMessage(lMember(lArgs), lArgs, lArgs.Length, lCall.LogicalCallContext, lCall);
        }
    }
}
