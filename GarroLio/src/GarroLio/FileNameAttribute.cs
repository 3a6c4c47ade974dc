/*
 * Declares a marker attribute with no members that may be placed only on method parameters.
 */
using System;

namespace GarroLio
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class FileNameAttribute : Attribute
    {
    }
}
