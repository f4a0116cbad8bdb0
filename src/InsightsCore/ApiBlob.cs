/*
 * Carries one unit of outgoing API data: an endpoint, an API revision and the serialized payload
 * text. The Envelope constructor also copies the timestamp and ordering values. Those two are
 * excluded from JSON and from equality, so blobs that differ only in time compare equal.
 */
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore
{
	internal class ApiBlob
	{
		public readonly int ApiRevision;
		public readonly string DataString;
		public readonly string Endpoint;
		[JsonIgnore]
		public readonly long Timestamp;

		[JsonIgnore]
		public readonly long InTimestampOrder;

		public ApiBlob (string endpoint, int apiRevision, string dataString)
		{
			DataString = dataString;
			ApiRevision = apiRevision;
			Endpoint = endpoint;
		}

		public ApiBlob (string endpoint, Envelope dataEnvelope)
		{
			Endpoint = endpoint;
			ApiRevision = dataEnvelope.ApiRevision;
			Timestamp = dataEnvelope.Timestamp;
			InTimestampOrder = dataEnvelope.InTimestampOrder;
			DataString = dataEnvelope.ToString ();
		}

		public override int GetHashCode ()
		{
			// Equal blobs always build the same concatenated string, so their hashes match.
			// Distinct blobs can still collide here, since "a"+1+"2x" and "a1"+2+"x" both give
			// "a12x", but Equals compares each field on its own.
			return (Endpoint + ApiRevision + DataString).GetHashCode ();
		}

		public override bool Equals (object obj)
		{
			var other = obj as ApiBlob;
			return other != null && other.Endpoint == Endpoint && other.ApiRevision == ApiRevision && other.DataString == DataString;
		}

		public override string ToString ()
		{
			return string.Format ("{0}({1}): {2}", Endpoint, ApiRevision, DataString);
		}

		public string GetApiPath (string apiKey)
		{
			// For example, Endpoint "crash", key "K" and revision 3 give
			// "crash?apikey=K&apiRevision=3". The key is inserted as given.
			return string.Format ("{0}?apikey={1}&apiRevision={2}", Endpoint, apiKey, ApiRevision);
		}
	}
}
