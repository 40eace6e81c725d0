/*
 * Holds a protocol code and a string map of test codes; the constructor starts the map empty.
 */
using System.Collections.Generic;

namespace Galtevik.Model
{
  class ProtocolLISCodes
  {
    public string ProtocolCode { get; set; }
    public Dictionary<string, string> TestCodes { get; set; }

    public ProtocolLISCodes()
    {
      TestCodes = new Dictionary<string, string>();
    }
  }
}
