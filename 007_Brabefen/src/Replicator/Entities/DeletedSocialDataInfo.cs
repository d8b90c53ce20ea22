/*
 * Holds a string of social content together with a ReplicatorUserEntity in a serializable value
 * type, whose two properties read and write their backing fields directly and whose constructor
 * sets both at once.
 */
using System;

namespace Brabefen.Replicator.Entities
{    
	[Serializable]
	public struct DeletedSocialDataInfo
	{
		private string _socialContent;

		private ReplicatorUserEntity _user;

		public string SocialContent
		{
			get
			{
				return this._socialContent;
			}
			set
			{
				this._socialContent = value;
			}
		}

		public ReplicatorUserEntity User
		{
			get
			{
				return this._user;
			}
			set
			{
				this._user = value;
			}
		}

		public DeletedSocialDataInfo(string socialContent, ReplicatorUserEntity user)
		{
			this._socialContent = socialContent;
			this._user = user;
		}
	}
}
