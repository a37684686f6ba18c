/*
 * One page message through MainForm's dispatch into the controller, with the controller's data
 * kept in a Data folder beside the test assembly.
 */
using System;
using System.IO;
using FenroRio.Services;
using FenroRio.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenroRio.Tests;

/// <summary>
/// This shares a collection with TrayTests because both use the Data folder beside the test
/// assembly, and xUnit does not run tests of one collection in parallel.
/// </summary>
[Collection("Data folder")]
public class MainFormTests
{
    [Fact]
    public void WebMessage_ReachesControllerAndAnswers()
    {
        string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        // Clearing Data first means settings.json can only come from this test's save.
        if (Directory.Exists(data)) Directory.Delete(data, true);
        Directory.CreateDirectory(data);
        using var controller = new FenroRioController();
        using var form = new MainForm(controller, () => { }, () => { }, startHiddenPrewarm: true);

        // A message carries an id, a type and an optional payload, and the reply echoes the id
        // with an ok flag.
        JObject reply = form.HandleWebMessage("{\"id\":3,\"type\":\"setEnabled\",\"payload\":{\"enabled\":false}}");
        Assert.True(reply.Value<bool>("ok"));
        Assert.Equal(3, reply.Value<int>("id"));
        Assert.False(controller.Settings.Current.Enabled);
        // The change is already on disk after the reply, written as indented JSON with a space
        // after each colon.
        Assert.Contains("\"enabled\": false", File.ReadAllText(Path.Combine(data, "settings.json")));

        JObject state = form.HandleWebMessage("{\"id\":4,\"type\":\"getState\"}");
        Assert.False(state["result"]!["settings"]!.Value<bool>("enabled"));
        Assert.NotNull(state["result"]!["activePreset"]!["keys"]);

        // An unknown type gives ok false and an error text that names the type.
        JObject bad = form.HandleWebMessage("{\"id\":5,\"type\":\"noSuchOp\"}");
        Assert.False(bad.Value<bool>("ok"));
        Assert.Contains("noSuchOp", bad.Value<string>("error"));
    }
}
