/*
 * Holds one account parsed from a login reply; Status is fixed at construction and changes only
 * through SetStatus.
 */
using System;

namespace LorbeLia.Account
{
	public class AccountInfo
	{
		public IdentityStatus Status 	{ get; private set;}
		public string Login				{ get; set;} 
		public string Password			{ get; set;}
		public string Email				{ get; set;} 
		public SubscriptionType SubscriptionType {get;set; } // actually is string[9]
		public DateTime? ExpiredDate 	{ get; set;}
		public DateTime? LastSubscriptionExpiredDate {get;set;} 

		public AccountInfo (IdentityStatus aStatus)
		{
			Status = aStatus;	
			Login = string.Empty;
			Password = string.Empty;
		}

		public void SetStatus(IdentityStatus aStatus)
		{
			Status = aStatus;
		}

		/// <summary>
		/// True only when both login and password are null or empty.
		/// </summary>
		public bool IsEmpty()
		{
			return string.IsNullOrEmpty (Login) && string.IsNullOrEmpty (Password);
		}
	}
}
