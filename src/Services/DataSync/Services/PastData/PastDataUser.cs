/*
 * User summary serialized as part of the past-data sync body.
 */
using System;

namespace Galroza.Services.DataSync.Services.PastData
{
	public class PastDataUser
	{
		public int UserId { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public DateTime BirthDate { get; set; }
		public string Gender { get; set; }
		public string ClientId { get; set; }
		public int Height { get; set; }
		public DateTime CreateDate { get; set; }
		public LastWorkout LastWorkout { get; set; }
		public bool Deleted { get; set; }
	}
}
