// Part of the FileExchange client and service stand-in: see Client.cs.
using System.Collections.Generic;

namespace Gartenia.Api.FileExchange.Client.Model
{
    public class Company
    {
        public string Ident { get; set; }
        public string Token { get; set; }
    }

    public class Container
    {
        public string Filename { get; set; }
        public byte[] BinaryData { get; set; }
    }

    public class ContainerSet
    {
        public List<Container> Containers { get; set; }
        /// <summary>
        /// The offset to continue from: the requested offset plus the containers returned.
        /// </summary>
        public int Offset { get; set; }
    }
}
