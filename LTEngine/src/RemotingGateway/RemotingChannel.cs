/*
 * Publishes four API types as .NET Remoting singleton services over a TCP channel on the given
 * port. Start creates and registers the channel once and keeps it in a static field; Stop
 * unregisters and clears it, so a later Start can open a new channel.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace RemotingGateway
{
	using ListTeiAPI;

	public class RemotingChannel
	{
		private static TcpChannel chan;

		public static void Start(int portNumber)
		{
			// If a channel already exists, it is reused and the port argument is ignored, although
			// the service registrations below still run on every call.
			if (chan == null) {
				chan = new TcpChannel(portNumber);
				ChannelServices.RegisterChannel(chan);
			}

			// Each URI (LTVersion, SuperAdmin, MLAdmin, Misc) maps to one server-side instance
			// shared by all clients, with the type found by its assembly-qualified name string.
			RemotingConfiguration.RegisterWellKnownServiceType(
				Type.GetType("ListTeiAPI.Version,ListTeiAPI"),
				"LTVersion",WellKnownObjectMode.Singleton);
			RemotingConfiguration.RegisterWellKnownServiceType(
				Type.GetType("ListTeiAPI.SuperAdmin,ListTeiAPI"),
				"SuperAdmin",WellKnownObjectMode.Singleton);
			RemotingConfiguration.RegisterWellKnownServiceType(
				Type.GetType("ListTeiAPI.MLAdmin,ListTeiAPI"),
				"MLAdmin",WellKnownObjectMode.Singleton);
			RemotingConfiguration.RegisterWellKnownServiceType(
				Type.GetType("ListTeiAPI.Misc,ListTeiAPI"),
				"Misc",WellKnownObjectMode.Singleton);
		}

		public static void Stop() {
			if (chan != null) {
				ChannelServices.UnregisterChannel(chan);
				chan = null;
			}
		}
	}
}
