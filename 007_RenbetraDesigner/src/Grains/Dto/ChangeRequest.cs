/*
 * Orleans-serializable messages that describe edits to an item, grouped under ChangeRequest, which
 * has four independent slots for four kinds of update. PropertySetterUpdate carries any value as
 * JSON text plus its runtime Type, so the value survives transport and is rebuilt with Newtonsoft
 * when read. CustomFieldUpdate sorts its content into one typed field, chosen by the content's
 * runtime type. QualityStatementItemUpdate copies audience strings from its MultilingualString
 * when it is built.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Repository;
using Orleans;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renbetra.Designer.Grains.Dto
{
    /// <summary>
    /// Nothing here requires exactly one of the four slots to be set, so readers must check each
    /// one for null.
    /// </summary>
    [GenerateSerializer]
    public class ChangeRequest
    {
        [Id(0)]
        public PropertySetterUpdate Update { get; set; }

        [Id(1)]
        public CustomFieldUpdate CustomFieldUpdate { get; set; }

        [Id(2)]
        public UserIdUpdate UserIdUpdate { get; set; }

        [Id(3)]
        public QualityStatementItemUpdate QualityStatementItemUpdate { get; set; }
    
    }

    [GenerateSerializer]
    public class PropertySetterUpdate
    {
        [Id(0)]
        public string PropertyLocator { get; set; }

        // Serialized content for transport
        [Id(1)]
        public string ContentJson { get; set; }

        [Id(2)]
        public Type ContentType { get; set; }

        // Deserialized content for convenience

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public object Content
        {
            // Both parts are needed to rebuild the value. Each read deserializes again and returns
            // a new object, so changes made to it are lost unless it is assigned back.
            get => ContentJson is null || ContentType is null ? null : JsonConvert.DeserializeObject(ContentJson, ContentType);
            set
            {
                if (value is null)
                {
                    ContentType = null;
                    ContentJson = null;
                }
                else
                {
                    // The runtime type is stored, not the declared one: Content = 5 stores Int32
                    // and "5", so the value reads back as an int rather than a JSON default number
                    // type.
                    ContentType = value.GetType();
                    ContentJson = JsonConvert.SerializeObject(value);
                }
            }
        }

        public PropertySetterUpdate(string propertyLocator, object content)
        {
            PropertyLocator = propertyLocator;
            // Assigning through the setter keeps ContentJson and ContentType in step.
            Content = content;
        }
    }

    [GenerateSerializer]
    public class CustomFieldUpdate
    {
        [Id(0)]
        public Guid CustomFieldId { get; set; }

        [Id(1)]
        public MultilingualString CustomFieldTitle { get; set; }

        [Id(2)]
        public string StringContent { get; set; }

        [Id(3)]
        public DateTime? DateContent { get; set; }

        [Id(4)]
        public CodeValue CodeValueContent { get; set; }

        [Id(5)]
        public bool? BooleanContent { get; set; }

        public CustomFieldUpdate(Guid customFieldId, MultilingualString title, object content)
        {
            CustomFieldId = customFieldId;
            CustomFieldTitle = title;
            // Content of any other type, such as 42, or null, leaves all four content fields null.
            if (content is string) 
            {
                StringContent = (string)content;
            }
            else if (content is DateTime)
            {
                DateContent = (DateTime)content;
            }
            else if (content is CodeValue)
            {
                CodeValueContent = (CodeValue)content;
            }
            else if (content is bool)
            {
                BooleanContent = (bool)content;
            }
        }
    }

    [GenerateSerializer]
    public class UserIdUpdate
    {
        [Id(0)]
        public string UserIdType { get; set; }

        [Id(1)]
        public string Content { get; set; }

        public UserIdUpdate(string userIdType, string content)
        {
            UserIdType = userIdType;
            Content = content;
        }
    }

    [GenerateSerializer]
    public class QualityStatementItemUpdate
    {
        [Id(0)]
        public string ConceptId { get; set; }

        [Id(1)]
        public MultilingualString Content { get; set; }

        [Id(2)]
        public Dictionary<string, Dictionary<string, string>> AudienceStrings { get; set; }
    
        public QualityStatementItemUpdate(string conceptId, MultilingualString content)
        {
            this.ConceptId = conceptId;
            this.Content = content;
            // A null content throws NullReferenceException here.
            this.AudienceStrings = content.AudienceStrings;
        }
    }
}
