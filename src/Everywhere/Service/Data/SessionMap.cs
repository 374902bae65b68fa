/*
 * Dictionary from a string session key to its ZenonDataServiceSession, adding no members of its
 * own.
 */
namespace Everywhere.Service.Data
{
    using System;
    using System.Collections.Generic;
    internal class SessionMap : Dictionary<String, Everywhere.Service.Service.ZenonDataServiceSession>
    {
    }
}
