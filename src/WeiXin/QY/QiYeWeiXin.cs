/*
 * Defines the data shapes exchanged with a remote JSON API. These include token and ticket replies
 * with their lifetime and error fields, a signing bundle, departments, users with extra
 * attributes, and a user-identity reply. Most classes are data contracts whose public properties
 * each wrap a private backing field and are serialized by property name. Two types carry logic:
 * Department builds a slash-separated path by walking parent ids through a supplied list, and
 * UserInfo0 orders users by userid so lists of them can be sorted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Serialization.Json;


namespace WeiXin.QY
{
    /// <summary>
    /// Token reply with its lifetime and error report. expires_in and expires_at are stored side by
    /// side and both serialized; nothing here derives one from the other, so whoever builds the
    /// object must keep them consistent.
    /// </summary>
    [DataContractAttribute]
    public class AccessToken
    {
        private string access_token_;
        private long expires_in_;
        private DateTime expires_at_;
        private long errcode_;
        private string errmsg_;
        [DataMemberAttribute]
        public string access_token { get { return access_token_; } set { access_token_ = value; } }
        [DataMemberAttribute]
        public long expires_in { get { return expires_in_; } set { expires_in_ = value; } }
        [DataMemberAttribute]
        public DateTime expires_at { get { return expires_at_; } set { expires_at_ = value; } }
        [DataMemberAttribute]
        public long errcode { get { return errcode_; } set { errcode_ = value; } }
        [DataMemberAttribute]
        public string errmsg { get { return errmsg_; } set { errmsg_ = value; } }
        /// <summary>
        /// Leaves every field at its default (null strings, 0 numbers, DateTime.MinValue), as when
        /// the deserializer creates the object.
        /// </summary>
        public AccessToken()
        {
        }
        public AccessToken(string _access_token, long _expires_in, DateTime _expires_at, long _errcode, string _errmsg)
        {
            access_token = _access_token;
            expires_in = _expires_in;
            expires_at = _expires_at;
            errcode = _errcode;
            errmsg = _errmsg;
        }
    }
    /// <summary>
    /// Same shape as AccessToken, with ticket in place of access_token; expires_in and expires_at
    /// are likewise independent slots.
    /// </summary>
    [DataContractAttribute]
    public class Ticket
    {
        private string ticket_;
        private long expires_in_;
        private DateTime expires_at_;
        private long errcode_;
        private string errmsg_;
        [DataMemberAttribute]
        public string ticket { get { return ticket_; } set { ticket_ = value; } }
        [DataMemberAttribute]
        public long expires_in { get { return expires_in_; } set { expires_in_ = value; } }
        [DataMemberAttribute]
        public DateTime expires_at { get { return expires_at_; } set { expires_at_ = value; } }
        [DataMemberAttribute]
        public long errcode { get { return errcode_; } set { errcode_ = value; } }
        [DataMemberAttribute]
        public string errmsg { get { return errmsg_; } set { errmsg_ = value; } }
        public Ticket()
        {
        }
        public Ticket(string _ticket, long _expires_in, DateTime _expires_at, long _errcode, string _errmsg)
        {
            ticket = _ticket;
            expires_in = _expires_in;
            expires_at = _expires_at;
            errcode = _errcode;
            errmsg = _errmsg;
        }
    }
    /// <summary>
    /// Holds appId, nonceStr, timestamp and url together with rawString and signature; these are
    /// plain slots, and no member here computes or checks any of them.
    /// </summary>
    public class SignaturePackage
    {
        private string appId_;
        private string nonceStr_;
        private long timestamp_;
        private string url_;
        private string rawString_;
        private string signature_;
        [DataMemberAttribute]
        public string appId { get { return appId_; } set { appId_ = value; } }
        [DataMemberAttribute]
        public string nonceStr { get { return nonceStr_; } set { nonceStr_ = value; } }
        [DataMemberAttribute]
        public long timestamp { get { return timestamp_; } set { timestamp_ = value; } }
        [DataMemberAttribute]
        public string url { get { return url_; } set { url_ = value; } }
        [DataMemberAttribute]
        public string rawString { get { return rawString_; } set { rawString_ = value; } }
        [DataMemberAttribute]
        public string signature { get { return signature_; } set { signature_ = value; } }


    }
    /// <summary>
    /// Department node; parentid links it to another Department by id, which hierarchyName follows.
    /// </summary>
    [DataContractAttribute]
    public class Department
    {
        private int id_;
        private string name_;
        private int parentid_;
        private int order_;
        [DataMemberAttribute]
        public int id { get { return id_; } set { id_ = value; } }
        [DataMemberAttribute]
        public string name { get { return name_; } set { name_ = value; } }
        [DataMemberAttribute]
        public int parentid { get { return parentid_; } set { parentid_ = value; } }
        [DataMemberAttribute]
        public int order { get { return order_; } set { order_ = value; } }

        /// <summary>
        /// Builds a path from the top ancestor down to this department by repeatedly looking up the
        /// current parent id in departments. For example, C (id 5, parent 3), B (id 3, parent 2)
        /// and A (id 2, parent 1) give "A/B/C". The walk stops once the parent id is 1 or below, so
        /// id 1 never appears. It also stops when a parent id is missing from the list, returning
        /// the path built so far.
        /// </summary>
        public string hierarchyName(List<Department> departments)
        {
            string hName = name;
            int temp_id = id;
            int temp_pid = parentid;
            int found = 1;
            // found is reset to 0 before each search and set to 1 only on a match, so a parent
            // absent from the list ends the loop.
            while (temp_pid > 1 && found == 1)
            {
                found = 0;
                foreach (Department item in departments)
                {
                    if (item.id == temp_pid)
                    {
                        hName = item.name + "/" + hName;
                        temp_id = item.id;
                        temp_pid = item.parentid;
                        found = 1;
                        break;
                    }
                }
            }

            return hName;


        }

    }
    /// <summary>
    /// One name/value pair of a user's extra attributes.
    /// </summary>
    [DataContractAttribute]
    public class attr
    {
        private string name_;
        private string value_;
        [DataMemberAttribute]
        public string name { get { return name_; } set { name_ = value; } }
        [DataMemberAttribute]
        public string value { get { return value_; } set { value_ = value; } }
    }
    /// <summary>
    /// Wraps the list of extra attribute pairs; the list itself is the property called name.
    /// </summary>
    [DataContractAttribute]
    public class Attrs
    {
        private List<attr> name_;
        [DataMemberAttribute]
        public List<attr> name { get { return name_; } set { name_ = value; } }
    }
    /// <summary>
    /// Full user record; implementing IComparable lets List.Sort and similar calls order users by
    /// userid.
    /// </summary>
    [DataContractAttribute]
    public class UserInfo0 : IComparable
    {
        private string userid_;
        private string name_;
        private string english_name_;
        private List<int> department_;
        private List<int> order_;
        private string position_;
        private string mobile_;
        private string telephone_;
        private string gender_;
        private string email_;
        private int isleader_;
        private int enable_;
        private string weixinid_;
        private string avatar_;
        private int status_;
        private Attrs extattr_;
        [DataMemberAttribute]
        public string userid { get { return userid_; } set { userid_ = value; } }
        [DataMemberAttribute]
        public string name { get { return name_; } set { name_ = value; } }
        [DataMemberAttribute]
        public string english_name { get { return english_name_; } set { english_name_ = value; } }
        [DataMemberAttribute]
        public List<int> department { get { return department_; } set { department_ = value; } }
        [DataMemberAttribute]
        public List<int> order { get { return order_; } set { order_ = value; } }
        [DataMemberAttribute]
        public string position { get { return position_; } set { position_ = value; } }
        [DataMemberAttribute]
        public string mobile { get { return mobile_; } set { mobile_ = value; } }
        [DataMemberAttribute]
        public string telephone { get { return telephone_; } set { telephone_ = value; } }
        [DataMemberAttribute]
        public string gender { get { return gender_; } set { gender_ = value; } }
        [DataMemberAttribute]
        public string email { get { return email_; } set { email_ = value; } }
        [DataMemberAttribute]
        public int isleader { get { return isleader_; } set { isleader_ = value; } }
        [DataMemberAttribute]
        public int enable { get { return enable_; } set { enable_ = value; } }
        [DataMemberAttribute]
        public string weixinid { get { return weixinid_; } set { weixinid_ = value; } }
        [DataMemberAttribute]
        public string avatar { get { return avatar_; } set { avatar_ = value; } }
        [DataMemberAttribute]
        public int status { get { return status_; } set { status_ = value; } }
        [DataMemberAttribute]
        public Attrs extattr { get { return extattr_; } set { extattr_ = value; } }



        /// <summary>
        /// Fills the identity and contact fields from the arguments, starts with an empty
        /// department list and marks the user enabled with enable = 1.
        /// </summary>
        public UserInfo0(
         string _usercode,
         string _username,
         string _englishname,
         string _gender,
         string _mobile,
         string _email,
         string _phone,
         string _department,
         string _position
        )
        {
            userid = _usercode;
            name = _username;
            english_name = _englishname;
            gender = _gender;
            mobile = _mobile;
            email = _email;
            telephone = _phone;
            department = new List<int>();
            position = _position;
            enable = 1;


        }
        /// <summary>
        /// Sets every string to empty rather than null, so CompareTo on userid works on a fresh
        /// instance; department starts empty and enable at 1.
        /// </summary>
        public UserInfo0()
        {
            userid = "";
            name = "";
            english_name = "";
            gender = "";
            mobile = "";
            email = "";
            telephone = "";
            department = new List<int>();
            position = "";
            enable = 1;

        }

        /// <summary>
        /// Compares by userid with String.CompareTo, which is culture-sensitive. A non-UserInfo0
        /// argument fails the cast, and a null argument or a null userid on this side fails the
        /// comparison. Each of these failures is rethrown as a new Exception with the message
        /// below.
        /// </summary>
        public int CompareTo(object obj)
        {
            int i;
            try
            {
                UserInfo0 other = (UserInfo0)obj;
                i = this.userid.CompareTo(other.userid);
            }
            catch (Exception e)
            {
                throw new Exception("比较异常", e.InnerException);
            }
            return i;
        }

    }
    /// <summary>
    /// Identity reply carrying UserId, OpenId and DeviceId, with errcode and errmsg for the
    /// service's error report.
    /// </summary>
    [DataContractAttribute]
    public class UserInfo
    {
        private string UserId_;
        [DataMemberAttribute]
        public string UserId { get { return UserId_; } set { UserId_ = value; } }
        private string OpenId_;
        [DataMemberAttribute]
        public string OpenId { get { return OpenId_; } set { OpenId_ = value; } }
        private string DeviceId_;
        [DataMemberAttribute]
        public string DeviceId { get { return DeviceId_; } set { DeviceId_ = value; } }
        private long errcode_;
        [DataMemberAttribute]
        public long errcode { get { return errcode_; } set { errcode_ = value; } }
        private string errmsg_;
        [DataMemberAttribute]
        public string errmsg { get { return errmsg_; } set { errmsg_ = value; } }

    }
}
