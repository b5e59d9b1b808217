/*
 * Serializable colour scheme choice: operation, tool number or WCS, valued 0–2.
 */
using System;


namespace UBVS.Model
{
	[Serializable()]
	public enum ColorSchemeType
	{
		Operation = 0,
		Toolnumber = 1,
		WCS = 2
	}
}
