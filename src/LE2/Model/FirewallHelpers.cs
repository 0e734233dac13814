/*
 * Creates and removes Windows Firewall allow rules and reads whether the firewall is on, through
 * late-bound COM objects created from ProgIDs. addOrModifyRule and removeRule each create a fresh
 * FwPolicy2 object and find rules by name with findRule, while the enabled check uses the older
 * FwMgr object.
 */
using System;
using System.Reflection;

namespace LE2.Model
{
    public class FirewallHelpers
    {
        /// <summary>
        /// These numbers are cast to int and written to the rule's Direction and Protocol, so they
        /// must keep their values.
        /// </summary>
        public enum EDirection { inbound = 1, outbound = 2 }
        public enum EProtocol { tcp = 6, udp = 17 }

        public static bool isFirewallEnabled()
        {
            // this won't work with active-directory, but that's ok for our purpose:
            dynamic firewallPolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr"));
            return firewallPolicy.LocalPolicy.CurrentProfile.FirewallEnabled;
        }

        public static void addOrModifyRule(string name, EDirection direction, EProtocol protocol, string ports, bool allApps = false)
        {
            dynamic firewallPolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            bool add = false;
            // A rule with the same name is updated instead of duplicated.
            dynamic rule = findRule(name, firewallPolicy);
            if (rule == null)
            {
                add = true;
                rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
            }
            rule.Enabled = true;
            rule.Action = 1; //NET_FW_ACTION_ALLOW
            rule.Direction = (int)direction;
            rule.Protocol = (int)protocol;
            rule.LocalPorts = ports;
            rule.Name = name;
            // When allApps is true, ApplicationName is left as it was, so an existing rule keeps
            // any earlier program restriction.
            if (!allApps) rule.ApplicationName = Environment.ProcessPath;
            if (add) firewallPolicy.Rules.Add(rule); //exception if exists
        }

        public static void removeRule(string name)
        {
            dynamic firewallPolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            // The lookup is repeated after each Remove, so every rule with this name goes.
            while (findRule(name, firewallPolicy) != null)
                firewallPolicy.Rules.Remove(name);
        }

        private static dynamic findRule(string name, dynamic firewallPolicy)
        {
            foreach (dynamic rule in firewallPolicy.Rules)
                if (string.Equals(rule.Name, name, StringComparison.InvariantCultureIgnoreCase)) return rule;
            return null;
        }
    }
}
