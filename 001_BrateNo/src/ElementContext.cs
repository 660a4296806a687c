/*
 * Holds the element, carrier and suppress flag of the hit being dealt as shared static state. Set,
 * Quiet and Clear each snapshot all three values into a Saved before changing them, and disposing
 * that Saved writes the snapshot back, so nested scopes unwind in reverse order. StatusOf and Name
 * map an element to a status and a label.
 */
using UnityEngine;
namespace BrateNo
{
    // The element and carrier of the hit in flight. Set, Quiet and Clear hand
    // back the previous state, which is restored when it is disposed.
    public static class ElementContext
    {
        public const int ElementCount = 5;
        public const int CarrierCount = 6;
        public static Element Current;
        public static CarrierType Carrier;
        public static bool Suppress;

        public readonly struct Saved : System.IDisposable
        {
            readonly Element element; readonly CarrierType carrier; readonly bool suppress;
            public Saved(Element element,CarrierType carrier,bool suppress)
            { this.element=element; this.carrier=carrier; this.suppress=suppress; }
            /// <summary>
            /// Restores all three fields, Suppress included, even after Clear, which left it
            /// untouched.
            /// </summary>
            public void Dispose(){ Current=element; Carrier=carrier; Suppress=suppress; }
        }
        static Saved Save()=>new Saved(Current,Carrier,Suppress);

        public static Saved Set(Element element,CarrierType carrier=CarrierType.None)
        { Saved was=Save(); Current=element; Carrier=carrier; Suppress=false; return was; }

        public static Saved Quiet()
        { Saved was=Save(); Current=Element.None; Carrier=CarrierType.None; Suppress=true; return was; }

        /// <summary>
        /// Unlike Quiet, this leaves Suppress as it was.
        /// </summary>
        public static Saved Clear()
        { Saved was=Save(); Current=Element.None; Carrier=CarrierType.None; return was; }

        public static StatusKind StatusOf(Element e)
        {
            switch(e)
            {
                case Element.Fire:  return StatusKind.Burning;
                case Element.Shock: return StatusKind.Charged;
                case Element.Holy:  return StatusKind.Blessed;
                // None, Steel and any other element fall back to Bleeding.
                default:            return StatusKind.Bleeding;
            }
        }
        public static string Name(Element e)
        {
            switch(e)
            {
                case Element.Fire:  return "Fire";
                case Element.Shock: return "Shock";
                case Element.Holy:  return "Holy";
                case Element.Steel: return "Steel";
                default:            return "None";
            }
        }
    }
}
