/*
 * Describes a host, a DNS name and a port, together with a list of DNS servers and their resolved
 * addresses, and defines equality over some of those fields.
 */
using System;
using System.Net.Sockets;

namespace MELDEMEX.Classes
{
    class Module
    {
        public String Name;
        public String Host;
        public String DNS;
        public int Port;
        public System.Collections.Generic.List<string> DNS_Server_List = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> DNS_Server_Resolved_IP_List = new System.Collections.Generic.List<string>();

        public Module()
        {
        }
        /// <summary>
        /// Puts a space after every entry, so ["a", "b"] gives "a b " and an empty list gives an
        /// empty string.
        /// </summary>
        public String DNSListToString()
        {
            String list = "";
            foreach (string item in DNS_Server_List)
            {
                list += item + " ";
            }
            return list;
        }

        /// <summary>
        /// Modules are equal when Host, DNS and Port match and every entry of this DNS_Server_List
        /// occurs in the other module's list. Name and the resolved IP list are ignored, and extra
        /// entries in the other list do not count.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool equal = true;
            if (obj is Module)
            {
                Module module = (Module)obj;
                if (this.Host == module.Host && this.DNS == module.DNS && this.Port == module.Port)
                {
                    foreach (string item in this.DNS_Server_List)
                    {
                        if (!module.DNS_Server_List.Contains(item))
                        {
                            equal = false;
                            break;
                        }
                    }
                }
                else
                {
                    equal = false;
                }
            }
            else
            {
                equal = false;
            }
            return equal;
        }
    }
}
