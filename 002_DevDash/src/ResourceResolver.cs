/*
 * Declares a single-method contract that turns a UriBuilder into a resolved string.
 */
using System;



namespace DevDash
{
	public interface IUrlResolver
	{
		string Resolve(UriBuilder uri);
	}
	
}
