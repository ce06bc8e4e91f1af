/*
 * Deserializes JSON into a BarCodeBuilder for each type listed at construction, and cannot write.
 * ReadJson loads the token and returns null for a null or non-object token. For an object that has
 * SymbologyType but no EncodeType, it parses SymbologyType into an encode type and adds it as
 * EncodeType. It then populates a new builder from the object and sets that parsed type again.
 */
using Aspose.BarCode;
using Aspose.BarCode.Generation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    public class BarCodeBuilderJsonConverter : JsonConverter
    {
		private readonly Type[] types;
		public BarCodeBuilderJsonConverter(params Type[] systemTypes)
		{
			types = systemTypes;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotImplementedException("Unnecessary because CanWrite is false.");
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
				return null;

			JToken jt = JToken.Load(reader);
			if (jt.Type == JTokenType.Object)
			{
				JObject jo = (JObject)jt;
				BaseEncodeType encodeType = null;
				// Only the legacy name is mapped. When EncodeType is present it is left as given,
				// and a failed parse leaves encodeType null, so nothing is overridden.
				if (jo.GetValue("SymbologyType") != null && jo.GetValue("EncodeType") == null && BaseEncodeType.TryParse(jo.GetValue("SymbologyType").ToString(), out encodeType))
					jo.Add("EncodeType", JToken.FromObject(encodeType));

				var newObject = new BarCodeBuilder();
				var jr = jo.CreateReader();
				serializer.Populate(jr, newObject);
				if (encodeType != null)
					newObject.EncodeType = encodeType;

				// Special treatment of Aspose problem.
				if (newObject.EncodeType == EncodeTypes.DataMatrix && newObject.DatamatrixEcc == DataMatrixEccType.Ecc200)
					newObject.DatamatrixEcc = DataMatrixEccType.EccAuto;

				return newObject;
			}
			return null;
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanConvert(Type objectType)
		{
			// Exact type match only, so subclasses of a listed type are not handled by this
			// converter.
			return types.Any(t => t == objectType);
		}
	}
}
