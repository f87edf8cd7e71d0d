/*
 * Holds an identity user as five strings (id, firstName, lastName, url, email). Each is exposed
 * through a property marked DataMember, so a DataContract serializer reads and writes it under the
 * property name. One constructor takes all five values and the other sets them all to empty
 * strings. GetFullName joins the two name parts.
 */
using System.Runtime.Serialization;

namespace Activiti.RESTSevice.Identity
{
    [DataContract]
    public class User
    {
        private string _sid;
        private string _sfirstName;
        private string _slastName;
        private string _surl;
        private string _semail;


        [DataMember]
        public string id
        {
            get 
            {
                return _sid;
            }
            set
            {
                _sid = value;
            }
        }
        [DataMember]
        public string firstName
        {
            get
            {
                return _sfirstName;
            }
            set
            {
                _sfirstName = value;
            }
        }


        [DataMember]
        public string lastName
        {
            get
            {
                return _slastName;
            }
            set
            {
                _slastName = value;
            }
        }

        [DataMember]
        public string url
        {
            get
            {
                return _surl;
            }
            set
            {
                _surl = value;
            }
        }
        [DataMember]
        public string email
        {
            get
            {
                return _semail;
            }
            set
            {
                _semail = value;
            }
        }
        public User(string id_, string firstName_, string lastName_, string url_, string email_)
        {
            id = id_;
            firstName = firstName_;
            lastName = lastName_;
            url = url_;
            email = email_;
        }

        /// <summary>
        /// Starts every field as an empty string rather than null, so GetFullName on a fresh
        /// instance returns just the separator.
        /// </summary>
        public User()
        {
            id = "";
            firstName = "";
            lastName = "";
            url = "";
            email = "";
        }

        /// <summary>
        /// Puts the last name first: lastName "L", firstName "F" and seperator "-" give "L-F". A
        /// null separator adds nothing, because string concatenation treats null as empty.
        /// </summary>
        public string GetFullName(string seperator)
        {
            return lastName + seperator + firstName;
        }
    }
}
