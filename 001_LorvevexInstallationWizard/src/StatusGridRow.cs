/*
 * Plain row for a status grid: an integer image index, the text of the check being performed and a
 * message, each stored and returned as set with no validation.
 */
namespace Lorvevex.InstallationWizard
{
	#region StatusGridRow Class

	public class StatusGridRow
	{
		private int statusImage;
		private string checkToPerform;
		private string message;

		public StatusGridRow()
		{
		}

		public int StatusImage
		{
			get
			{
				return this.statusImage;
			}

			set
			{
				this.statusImage = value;
			}
		}

		public string CheckToPerform
		{
			get
			{
				return this.checkToPerform;
			}

			set
			{
				this.checkToPerform = value;
			}
		}

		public string Message
		{
			get
			{
				return this.message;
			}

			set
			{
				this.message = value;
			}
		}
	}
	#endregion

}
