/*
 * Defines three display modes as enum values: System, Hell and Dunkel.
 */
namespace EAManager.Oberflaeche;

    public enum Darstellungsart { System, Hell, Dunkel }
