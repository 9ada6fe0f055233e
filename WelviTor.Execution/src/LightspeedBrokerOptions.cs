/*
 * Holds connection settings for the broker's WebSocket session, whose Validate method checks them
 * against the chosen environment and throws a protocol error when any rule fails.
 */
using System;

namespace WelviTor.Execution
{
    public sealed record LightspeedBrokerOptions(Uri Endpoint,string Route="NSDQ",int TimeoutMilliseconds=15000,int MaximumMessageBytes=1048576,int ChannelCapacity=1024)
    {
        public static Uri PaperEndpoint{get;}=new("wss://onboarding.connecttrade.com:28052");
        public static Uri LiveEndpoint{get;}=new("wss://gateway.connecttrade.com:37382");
        internal void Validate(BrokerEnvironment environment)
        {
           // Endpoint must be a bare wss URI equal to the paper endpoint under Simulation, else
           // the live one; bounds are inclusive, so the defaults pass while a 40 ms timeout
           // throws.
           if(Endpoint==null||!Endpoint.IsAbsoluteUri||Endpoint.Scheme!="wss"||Endpoint.UserInfo.Length!=0||Endpoint.Query.Length!=0||Endpoint.Fragment.Length!=0||Endpoint.AbsolutePath!="/"||Endpoint!=(environment==BrokerEnvironment.Simulation?PaperEndpoint:LiveEndpoint))throw ExecutionProtocol.Error("LightspeedEndpoint","Select the documented Lightspeed endpoint for the chosen environment.");ExecutionProtocol.Text(Route,32);if(TimeoutMilliseconds is<50 or>120000||MaximumMessageBytes is<256 or>4194304||ChannelCapacity is<1 or>4096)throw ExecutionProtocol.Error("LightspeedOptions","Lightspeed transport bounds are invalid.");
        }
    }
}
