/*
 * Declares a marker attribute with no members that may be placed only on methods.
 */
using System;

namespace GarroLio
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CInterfaceAttribute : Attribute
    {
    }
}
