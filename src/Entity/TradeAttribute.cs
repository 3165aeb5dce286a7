/*
 * Attribute carrying a trade code, name and mode for whatever it decorates.
 */
using System;

namespace DordaVik.Entity
{
    public class TradeAttribute:Attribute
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public ModeEnum Mode { get; set; }

        public TradeAttribute(string code,string name,ModeEnum mode)
        {
            this.Code = code;
            this.Name = name;
            Mode = mode;
        }
        /// <summary>
        /// The two-argument form fixes Mode to ModeEnum.REST; use the three-argument form to set
        /// any other mode.
        /// </summary>
        public TradeAttribute(string code, string name)
        {
            this.Code = code;
            this.Name = name;
            Mode = ModeEnum.REST;
        }
    }
}
