/*
 * Lists four FFTW planning modes, each tagged with a matching Display name.
 */
using System.ComponentModel.DataAnnotations;

namespace Rabbit.HackRF;

public enum FFTWPlanType
{
	[Display(Name = "Estimate")]
	Estimate,
	[Display(Name = "Measure")]
	Measure,
	[Display(Name = "Patient")]
	Patient,
	[Display(Name = "Exhaustive")]
	Exhaustive
}
