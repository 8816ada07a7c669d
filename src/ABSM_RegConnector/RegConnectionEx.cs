/*
 * Exception that registry access throws when a key path is missing.
 */
using System;

namespace ABSM_RegConnector
{
    public class RegConnectionEx : Exception
    {
        public RegConnectionEx(string message) : base(message)
        {
        }
    }
}
