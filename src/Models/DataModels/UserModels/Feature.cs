/*
 * Feature-flag rows scoped by an EFeatureFor level, a year, a company and a user.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.UserModels
{
    public enum EFeature
    {
        /// <summary>
        /// Both enums start at 1, so an unset value of 0 matches no member.
        /// </summary>
        EncryptionFlag = 1
    }

    public enum EFeatureFor
    {
        Global = 1,
        Company = 2,
        Menu = 3,
        User = 4
    }

    public class Feature
    {
        [Key]
        public int id { get; set; }
        public EFeature feature_name { get; set; }
        public EFeatureFor feature_for { get; set; }
        public int year { get; set; }
        public int company_key { get; set; }
        public int user_id { get; set; }
    }
}
