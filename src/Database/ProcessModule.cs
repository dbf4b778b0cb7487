/*
 * Row type for a process module. It has an active flag, type and version numbers, defaults, and a
 * set of connection requirement flags. It also groups the actions the module provides.
 */
using System;
using System.Collections.Generic;

namespace EvraNix.Database
{
    public class ProcessModule
    {
        public ProcessModule()
        {
            this.ProcessAction = new HashSet<ProcessAction>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public System.DateTime Created { get; set; }
        public bool Active { get; set; }
        public int DatabaseVersion { get; set; }
        public int TypeId { get; set; }
        /// <summary>
        /// Each Require flag is a separate, non-nullable boolean: URL, login, password, API key and
        /// multiple.
        /// </summary>
        public bool RequireUrl { get; set; }
        public bool RequireLogin { get; set; }
        public bool RequirePassword { get; set; }
        public bool RequireApiKey { get; set; }
        public bool RequireMultiple { get; set; }
        public string DefaultUrl { get; set; }
        public string DefaultLanguageCode { get; set; }
    
        public virtual ICollection<ProcessAction> ProcessAction { get; set; }
    }

}
