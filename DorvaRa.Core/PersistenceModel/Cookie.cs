using System;

namespace DorvaRa.Core.PersistenceModel
{
    /// <summary>
    /// A stored login cookie; Expires equal to DateTime.MinValue marks a session cookie.
    /// </summary>
    public class Cookie : DataEntity
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public DateTime Expires { get; set; }
    }
}
