/*
 * Holds one user's id, email, first and last name together with a DBase instance, each read and
 * written through a property that stores the value unchanged.
 */
namespace FenneTro
{
	/// <summary>
	/// Summary description for DBUser.
	/// </summary>
	public class DBUser
	{
        private long iUserId;
        private string sEmail;
        private string sFirstName;
        private string sLastName;
        private DBase oDatabase;

		/// <summary>
		/// Starts with id 0 and empty strings rather than null, and creates its own DBase, which
		/// the DB property can later replace.
		/// </summary>
		public DBUser()
		{
            iUserId = 0;
            sEmail = "";
            sFirstName = "";
            sLastName = "";
            oDatabase = new DBase();
		}

        public long UserId
        {
            get { return iUserId; }
            set { iUserId = value; }
        }

        public string Email
        {
            get { return sEmail; }
            set { sEmail = value; }
        }

        public string FirstName
        {
            get { return sFirstName; }
            set { sFirstName = value; }
        }

        public string LastName
        {
            get { return sLastName; }
            set { sLastName = value; }
        }

		public DBase DB
		{
			get { return oDatabase;}
			set	{ oDatabase = value;}
		}
    }
}
