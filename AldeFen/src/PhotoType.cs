/*
 * Declares a progress callback delegate and the photo type enumeration, numbered from zero.
 */
using System;
using GarroLio;

namespace AldeFen 
{		
	public delegate void MessageProgress(Object o, ProgressEventArgs e);
	
	public enum PhotoType {Normal = 0, Average = 1, AverageManaged = 2, AverageManaged2 = 3, HighlightShadowsAuto = 4};
}
