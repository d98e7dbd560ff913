/*
 * Keeps a per-instance map from attribute id to its calculated value, and every stored entry has
 * AlreadyCalculated set to true. Callers can add strictly, add only when the id is absent, or
 * add-or-replace, and can read one value or the whole dictionary. GetAllCalculatedValues hands
 * back the live dictionary itself, so changes made through it change the collector.
 */
using ExpressionParser.Model;
using System;
using System.Collections.Generic;

namespace ExpressionParser.Class
{
    public class AttributeValueCollector
    {
        private readonly Dictionary<string, AttributeCalculatedValue> _attributeCalculatedValues = new();

        // Add a new attribute value
        public void AddAttributeValue(string attrId, dynamic value)
        {
            // Dictionary.Add throws ArgumentException when attrId is already present; the
            // exception is printed and then rethrown unchanged.
            try
            {

            _attributeCalculatedValues.Add(attrId, new AttributeCalculatedValue { Value = value,AlreadyCalculated=true });
            }catch(Exception e)
            {
                Console.WriteLine(e);
                throw ;
            }

        }
        //Add attribute if not exist;
        public void AddIfDoesNotExist(string attrId,dynamic value)
        {

            // The existence check means the first value stored for an id wins, and Add is never
            // reached with a duplicate key.
            if(!_attributeCalculatedValues.ContainsKey(attrId))
                 AddAttributeValue(attrId,value);
        }

        //Add or update attribute if exists
        public void UpdateIfExists(string attrId, dynamic value)
        {
            if (_attributeCalculatedValues.ContainsKey(attrId))
                _attributeCalculatedValues[attrId] = new AttributeCalculatedValue { Value = value, AlreadyCalculated = true };
            else
                AddAttributeValue(attrId,value);
        }
        // Get an attribute value by AttrId
        public AttributeCalculatedValue? GetAttributeValue(string attrId)
        {
            // An unknown id gives null instead of a KeyNotFoundException.
            return _attributeCalculatedValues.TryGetValue(attrId, out var calculatedValue) ? calculatedValue : null;
        }

        // Get the full dictionary of attribute values
        public Dictionary<string, AttributeCalculatedValue> GetAllCalculatedValues()
        {
            return _attributeCalculatedValues;
        }
    }


}
