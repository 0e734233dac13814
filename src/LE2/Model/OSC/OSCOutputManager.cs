/*
 * Configures and feeds the single OSC output universe and persists its settings as XML in two
 * forms. Preferences also store the network adapter; per-document data stores extra output
 * addresses. Extra outputs are per-channel addresses inside the universe. The nested function
 * classes, all registered under the symbol osc.send, push script values to those channels through
 * setExtraOutputValues. They differ only in argument count: three fixed-arity variants, plus a
 * variadic one that reads an argument array.
 */
using LE.Model;
using MTPARSERCOMLib;
using OSC.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Xml;

namespace LE2.Model.OSC
{
	public class OSCOutputManager : OSCManager
	{
		public OSCOutputManager(object lockObject)
		{
			m_universe = new OSCDMXUniverse(this, 0, lockObject);
			// Chains the universe status to this manager's status.
			m_universe.Status.Parent = this.Status;
		}

		public void savePreferences(XmlNode node)
		{
			// With no adapter selected, the preference loaded earlier is written back, so an
			// adapter that is unavailable now is not forgotten.
			XmlHelpers.setChildValue(node, "networkAdapter", Universe.CurNetworkAdapter != null ? Universe.CurNetworkAdapter.mac : m_preferredNetworkAdapterMAC);
			XmlHelpers.setChildValue(node, "networkAdapterIP", Universe.CurNetworkAdapter != null ? Universe.CurNetworkAdapter.ip : m_preferredNetworkAdapterIP);
			XmlHelpers.setChildValue(node, "port", Universe.Port);
			XmlHelpers.setChildValue(node, "destinationIp", Universe.DestinationIp);
			XmlHelpers.setChildValue(node, "broadcast", Universe.Broadcast);
			XmlHelpers.setChildValue(node, "useBundles", Universe.UseBundles);
			XmlHelpers.setChildValue(node, "prefix", Universe.Prefix);
		}

		/// <summary>
		/// Document save: no adapter data, and extra outputs are written only when their address
		/// differs from the channel default.
		/// </summary>
		public void save(XmlNode node)
		{
			XmlHelpers.setChildValue(node, "port", Universe.Port);
			XmlHelpers.setChildValue(node, "destinationIp", Universe.DestinationIp);
			XmlHelpers.setChildValue(node, "broadcast", Universe.Broadcast);
			XmlHelpers.setChildValue(node, "useBundles", Universe.UseBundles);
			XmlHelpers.setChildValue(node, "prefix", Universe.Prefix);

			var outputs = ExtraOutputs;

			// The extraOutputs node is created whenever any extra output exists, so it can end up
			// empty if every address is the default.
			if (ExtraOutputs.Count > 0)
			{
				var outputsNode = XmlHelpers.createChild(node, "extraOutputs");

				foreach (var output in outputs)
				{
					if (output.address != OSCDMXUniverse.defaultExtraOutputAddress(output.channel))
					{
						var outputNode = XmlHelpers.createChild(outputsNode, "output");
						XmlHelpers.setChildValue(outputNode, "channel", output.channel);
						XmlHelpers.setChildValue(outputNode, "address", output.address);
					}
				}
			}
		}

		public event EventHandler PreferencesChanged;

		public void loadPreferences(XmlNode node)
		{
			// Missing children keep the current values; the adapter preference only takes effect
			// later, in setup.
			Universe.Port = XmlHelpers.getOptionalChildAsInt(node, "port", Universe.Port);
			m_preferredNetworkAdapterMAC = XmlHelpers.getOptionalChildAsString(node, "networkAdapter", "");
			m_preferredNetworkAdapterIP = XmlHelpers.getOptionalChildAsString(node, "networkAdapterIP", "");
			Universe.DestinationIp = XmlHelpers.getOptionalChildAsString(node, "destinationIp", Universe.DestinationIp);
			Universe.Broadcast = XmlHelpers.getOptionalChildAsBool(node, "broadcast", Universe.Broadcast);
			Universe.UseBundles = XmlHelpers.getOptionalChildAsBool(node, "useBundles", Universe.UseBundles);
			Universe.Prefix = XmlHelpers.getOptionalChildAsString(node, "prefix", Universe.Prefix);
		}

		public void load(XmlNode node)
		{
			int port = XmlHelpers.getOptionalChildAsInt(node, "port", Universe.Port);
			if (port != Universe.Port)
			{
				Universe.Port = port;
			}
			Universe.DestinationIp = XmlHelpers.getOptionalChildAsString(node, "destinationIp", Universe.DestinationIp);
			Universe.Broadcast = XmlHelpers.getOptionalChildAsBool(node, "broadcast", Universe.Broadcast);
			Universe.UseBundles = XmlHelpers.getOptionalChildAsBool(node, "useBundles", Universe.UseBundles);
			Universe.Prefix = XmlHelpers.getOptionalChildAsString(node, "prefix", Universe.Prefix);

			var outputsNode = XmlHelpers.getOptionalChild(node, "extraOutputs");
			if (outputsNode != null)
			{
				foreach (XmlNode child in outputsNode.ChildNodes)
				{
					if (child.Name == "output")
					{
						int channel = (int)XmlHelpers.getMandatoryChildAsDouble(child, "channel");
						string address = XmlHelpers.getMandatoryChildAsString(child, "address");

						// Blank addresses are skipped, and channels absent from the file keep
						// whatever addresses they already had.
						if (address.Trim().Length > 0)
						{
							setExtraOutput(channel, address);
						}
					}
				}
			}

			// Raised after a document load and after reset, not after loadPreferences.
			PreferencesChanged?.Invoke(this, new EventArgs());
		}

		public void reset()
		{
			// Only these two flags are set here before the universe resets its own state.
			Universe.Broadcast = true;
			Universe.UseBundles = true;
			m_universe.reset();

			PreferencesChanged?.Invoke(this, new EventArgs());
		}

		public class ExtraOutputValue
		{
			public int channel;
			public string address;

			public ExtraOutputValue(int channel, string address)
			{
				this.channel = channel;
				this.address = address;
			}
		}

		public List<ExtraOutputValue> ExtraOutputs
		{
			get {
				// Builds a new list on each call by scanning channels 0 to NB_VALUES-1 and keeping
				// those for which the universe returns an output.
				var outputs = new List<ExtraOutputValue>();

				for (int i = 0; i < OSCDMXUniverse.NB_VALUES; i++)
				{
					var output = m_universe.getExtraOutput(i);
					if (output != null)
					{
						outputs.Add(new ExtraOutputValue(i, output.Address));
					}
				}

				return outputs;
			}
		}

		public void setExtraOutputValues(int channel, double[] values)
		{
			m_universe.setExtraOutputValues(channel, values);
		}

		/// <summary>
		/// A blank or whitespace address restores the channel default; returns the resulting
		/// address, or null when the universe has no output for the channel.
		/// </summary>
		public string setExtraOutput(int channel, string address)
		{
			var output = m_universe.getExtraOutput(channel);
			if (output != null)
			{
				if (address.Trim().Length > 0)
				{
					output.Address = address;
				}
				else
				{
					output.Address = OSCDMXUniverse.defaultExtraOutputAddress(channel);
				}
			}

			return output?.Address;
		}

		/// <summary>
		/// Always reports inactive, whatever messages have been logged.
		/// </summary>
		public override bool IsActive { get { return false; } }

		public void addDMXUniverses(List<DMXUniverse> universes)
		{
			// The universe's id is the list index it is about to occupy.
			Universe.setId(universes.Count);
			universes.Add(Universe);
		}

		public OSCDMXUniverse Universe { get { return m_universe; } }

		public string PreferredNetworkAdapterMAC { get { return m_preferredNetworkAdapterMAC; } }
		public string PreferredNetworkAdapterIP { get { return m_preferredNetworkAdapterIP; } }

		public void setup(List<NetworkAdapter> networkAdapters)
		{
			try
			{
				// Chooses the adapter from the stored MAC and IP preferences; a failure is
				// recorded as an error status instead of thrown.
				m_universe.CurNetworkAdapter = NetworkAdapter.findSuitableFromList(networkAdapters, m_preferredNetworkAdapterMAC, m_preferredNetworkAdapterIP);
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.LIGHTTURTLE_LISTENER_ERROR, "Unable to set network adapter", ex);
			}
		}

		OSCDMXUniverse m_universe;
		string m_preferredNetworkAdapterMAC = "";
		string m_preferredNetworkAdapterIP = "";


		/// <summary>
		/// Two-argument form of osc.send (channel and one value); only evaluate2 does work, and
		/// every other arity throws.
		/// </summary>
		public class SendOSC1Function : IMTFunction
		{
			public int isConstant()
			{
				return 0;
			}

			public SendOSC1Function(OSCOutputManager manager)
			{
				m_manager = manager;
			}

			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			/// <summary>
			/// The channel is truncated by the cast, e.g. 2.7 sends to channel 2; the value is
			/// returned so the expression keeps it.
			/// </summary>
			public double evaluate2(double channel, double v1)
			{
				double[] values = { v1 };

				m_manager.setExtraOutputValues((int)channel, values);

				return v1;
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return string.Format("Send OSC values to the specified channel (0 to {0}). You can send as much values as you want. At least one value needs to change for the message to be sent again.", OSCDMXUniverse.NB_VALUES - 1);
			}

			public string getHelpString()
			{
				return "osc.send(channel, value1, value2, value3, ...)";
			}

			public int getNbArgs()
			{
				return 2;
			}

			public string getSymbol()
			{
				return "osc.send";
			}

			OSCOutputManager m_manager;
		}

		/// <summary>
		/// Three-argument form of osc.send (channel and two values); only evaluate3 does work, and
		/// it returns the first value.
		/// </summary>
		public class SendOSC2Function : IMTFunction
		{
			public int isConstant()
			{
				return 0;
			}

			public SendOSC2Function(OSCOutputManager manager)
			{
				m_manager = manager;
			}

			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double channel, double v1)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double channel, double v1, double v2)
			{
				double[] values = { v1, v2 };

				m_manager.setExtraOutputValues((int)channel, values);

				return v1;
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return string.Format("Send OSC values to the specified channel (0 to {0}). You can send as much values as you want. At least one value needs to change for the message to be sent again.", OSCDMXUniverse.NB_VALUES - 1);
			}

			public string getHelpString()
			{
				return "osc.send(channel, value1, value2, value3, ...)";
			}

			public int getNbArgs()
			{
				return 3;
			}

			public string getSymbol()
			{
				return "osc.send";
			}

			OSCOutputManager m_manager;
		}

		/// <summary>
		/// Four-argument form of osc.send (channel and three values); only evaluate4 does work, and
		/// it returns the first value.
		/// </summary>
		public class SendOSC3Function : IMTFunction
		{
			public int isConstant()
			{
				return 0;
			}

			public SendOSC3Function(OSCOutputManager manager)
			{
				m_manager = manager;
			}

			public double evaluate(Array pArgs)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double channel, double v1)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double channel, double v1, double v2)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double channel, double v1, double v2, double v3)
			{
				double[] values = { v1, v2, v3 };

				m_manager.setExtraOutputValues((int)channel, values);

				return v1;
			}

			public string getDescription()
			{
				return string.Format("Send OSC values to the specified channel (0 to {0}). You can send as much values as you want. At least one value needs to change for the message to be sent again.", OSCDMXUniverse.NB_VALUES - 1);
			}

			public string getHelpString()
			{
				return "osc.send(channel, value1, value2, value3, ...)";
			}

			public int getNbArgs()
			{
				return 4;
			}

			public string getSymbol()
			{
				return "osc.send";
			}

			OSCOutputManager m_manager;
		}

		/// <summary>
		/// Variadic form of osc.send; getNbArgs returns -1 and the work is done by evaluate with
		/// the argument array.
		/// </summary>
		public class SendOSCNFunction : IMTFunction
		{
			public int isConstant()
			{
				return 0;
			}

			public SendOSCNFunction(OSCOutputManager manager)
			{
				m_manager = manager;
			}

			public double evaluate(Array pArgs)
			{
				// With fewer than two arguments nothing is sent and 0 is returned.
				if (pArgs.Length < 2)
					return 0;

				// Values beyond MAX_OUTPUT_VALUES are dropped; e.g. a channel plus four values
				// gives count 4 when the cap is at least 4.
				int count = Math.Min(pArgs.Length - 1, OSCDMXUniverse.MAX_OUTPUT_VALUES);

				// Each element is unboxed as double, so an element of another type throws
				// InvalidCastException.
				double channel = (double)pArgs.GetValue(0);
				double[] values = new double[count];

				for (int i = 0; i < count; i++)
				{
					values[i] = (double)pArgs.GetValue(i + 1);
				}

				m_manager.setExtraOutputValues((int)channel, values);

				return values[0];
			}

			/// <summary>
			/// Zero or one argument sends nothing and returns 0, as does evaluate1.
			/// </summary>
			public double evaluate0()
			{
				return 0;
			}

			public double evaluate1(double arg)
			{
				return 0;
			}

			public double evaluate2(double channel, double v1)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double channel, double v1, double v2)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double channel, double v1, double v2, double v3)
			{
				throw new Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return string.Format("Send OSC values (max {0}) to the specified channel (0 to {1}). At least one value needs to change for the message to be sent again. Returns the first value. You can configure the address in the OSC output panel.", OSCDMXUniverse.MAX_OUTPUT_VALUES, OSCDMXUniverse.NB_VALUES - 1);
			}

			public string getHelpString()
			{
				return "osc.send(channel, value1, value2, value3, ...)";
			}

			public int getNbArgs()
			{
				return -1;
			}

			public string getSymbol()
			{
				return "osc.send";
			}

			OSCOutputManager m_manager;
		}
	}
}
