using System.Collections.Generic;
using System.IO;
using NUnit.Framework;
using PrineLix.Clasess;

namespace Tests
{
	public class SupportToolTests
	{
		[Test]
		public void EditorDataRoundTrip()
		{
			var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			var tools = new Tools();
			var data = new Dictionary<string, object> { { "A", "1" }, { "ACL$x", new List<string> { "a", "b" } } };
			tools.SaveEditorData(dir, data);
			var back = tools.GetEditorData(dir, "editor.json");
			Assert.AreEqual("1", back["A"]);
			CollectionAssert.AreEqual(new[] { "a", "b" }, (List<string>)back["ACL$x"]);
		}
	}
}

