/*
 * The identity always reports itself authenticated under the "Cts" type, and the principal's role
 * check is an exact, case-sensitive lookup in the list it was given.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace CTS.Security
{
	public class CtsCustomIdentity : IIdentity
	{
		public CtsCustomIdentity(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public string AuthenticationType => "Cts";
		public bool IsAuthenticated => true;
	}

	public class CtsCustomPrincipal : IPrincipal
	{
		readonly List<string> roles;

		public CtsCustomPrincipal(IIdentity identity, List<string> roles)
		{
			Identity = identity;
			this.roles = roles;
		}

		public IIdentity Identity { get; }
		public bool IsInRole(string role) => roles.Contains(role);
	}
}
