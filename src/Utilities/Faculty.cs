/*
 * Holds one faculty row, both as read from the source query and as sent to the upsert, with first,
 * middle and last names derived from the single Name column.
 */
using System;

namespace AcademicIntegrationService.Utilities
{
    public class Faculty
    {
        public string PP_ID { get; set; } // This field equal to POI id and to the employee id
        /// <summary>
        /// The source query selects no column of this name, so it stays null on rows loaded there.
        /// </summary>
        public string PC_ID { get; set; } // This field equal to POI-Assign - Contract ID

        public string Name { get; set; }
        /// <summary>
        /// Splits on spaces and drops empty entries, so repeated spaces do not create parts; it is
        /// recomputed on each access.
        /// </summary>
        public string[] NameParts => Name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Each name part checks for an empty Name first, because NameParts would throw on a null
        /// Name.
        /// </summary>
        public string FIRST_NAME => string.IsNullOrEmpty(Name) ? string.Empty : NameParts.Length >= 1 ? NameParts[0] : string.Empty;
        public string MIDDLE_NAME => string.IsNullOrEmpty(Name) ? string.Empty : NameParts.Length >= 2 ? NameParts[1] : string.Empty;
        /// <summary>
        /// Needs at least four parts and takes the fourth; with three or fewer it is empty. For "A
        /// B C D E" the three name properties give A, B and D.
        /// </summary>
        public string LAST_NAME => string.IsNullOrEmpty(Name) ? string.Empty : NameParts.Length >= 4 ? NameParts[3] : string.Empty;
        
        public string Type { get; set; }
        public string PROGRAM { get; set; }
        public string COLLEGE { get; set; }
        public string DEPARTMENT { get; set; }
        /// <summary>
        /// Both hour counts come from the query as a constant zero.
        /// </summary>
        public int EXPECTED_CRD_HRS { get; set; }
        public int EXPECTED_CONTACT_HRS { get; set; }
        public string GENDER { get; set; }
        public string MARITAL_STATUS { get; set; }
        public string PHONE_NB { get; set; }
        public string MOBILE_NB { get; set; }
        public string EMAIL_ADDRESS { get; set; }
        public string COUNTRY { get; set; }
        public string CITY { get; set; }
        public string ADDRESS_LINE1 { get; set; }
        public string ADDRESS_LINE2 { get; set; }
        public string ADDRESS_LINE3 { get; set; }
        public string ADDRESS_LINE4 { get; set; }
        public string RETIRED { get; set; }
        /// <summary>
        /// Null for current employees, because the query returns NULL for them.
        /// </summary>
        public DateTime? RETIRED_DATE { get; set; }
        public string NATIONALITY { get; set; }
        public string REC_POSTED { get; set; }
        public DateTime? REC_POSTED_DATE { get; set; }
        public string REC_INSERTED { get; set; }
        public DateTime? REC_INSERTED_DATE { get; set; }
        public string REC_UPDATED { get; set; }
        public DateTime? REC_UPDATED_DATE { get; set; }
        public string REC_WARNINGS { get; set; }
        public string NATIONAL_ID { get; set; }
        public string FULLPART { get; set; }
    }
}
