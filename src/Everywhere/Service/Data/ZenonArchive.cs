/*
 * Archive entity keyed by Id. Its values are not stored in it; they are fetched through a
 * ZenonArchiveValueProvider made for the archive's id at construction.
 */
namespace Everywhere.Service.Data
{
    using Everywhere.Service.Data.Provider;
    using Everywhere.Service.Interop;
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Common;
    using System.Diagnostics.CodeAnalysis;

    [DataServiceKey("Id")]
    public class ZenonArchive
    {
        #region Attributes
        private String name;
        private String id;
        private ZenonArchiveValueProvider valueProvider;
        #endregion Attributes

        #region Properties
        public String Name { get { return name; } }
        public String Id { get { return id; } }
        /// <summary>
        /// Calls GetValueList on every read, so each access asks the provider anew instead of
        /// returning a cached list.
        /// </summary>
        public List<ZenonArchiveValue> Values { get { return valueProvider.GetValueList(); } }
        #endregion Properties

        #region Constructor/Destructor
        internal ZenonArchive(ZenonDataModelStatic model, String id, String name)
        {
            this.name = name;
            this.id = id;
            this.valueProvider = new ZenonArchiveValueProvider(model, id);
        }
        #endregion Constructor/Destructor

        #region Type-Collection
        /// <summary>
        /// The entity set is the static model's Archives dictionary, reached through the
        /// session-specific model.
        /// </summary>
        internal static ArchiveDictionary GetCollection(ZenonDataModelSessionSpecific model)
        {
            return model.StaticModel.Archives;
        }
        #endregion Type-Collections
    }
}
