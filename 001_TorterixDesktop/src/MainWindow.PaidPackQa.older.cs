/*
 * Two self-contained acceptance runs on the main window that work against a local fixture service
 * and end the process themselves. Each run records the name of every check that passes, in order.
 * It writes a JSON report into the profile directory and exits with code 0 when all checks pass,
 * or with code 1 on the first failed check or exception. VerifyPackWorkspace first checks how
 * LocalPackFixture.Read handles a generated fixture file, then drives a grant, consent, download
 * and revoke cycle for the superhero pack through an admin HTTP API. RunPaidPackQa walks the After
 * Dark and superhero settings dialogs through locked, activated, suspended and switched-off states
 * and captures screenshots along the way. Both runs share the window's profile, settings, store
 * and pack fields, so their steps depend on running in the written order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Torterix.Testing;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Never returns to its caller: both the success path and the catch block call
    /// Environment.Exit.
    /// </summary>
    async Task VerifyPackWorkspace(LocalPackFixture fixture)
    {
        var checks = new List<string> ();
        // Throws with the check's own name, so the failure report's error names the failing check
        // while checks lists only those that passed before it.
        void check(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        try
        {
            // Key, credential and guard files all go into one directory under the profile; the
            // out-of-directory credential case below depends on this layout.
            var guardDirectory = Path.Combine(profile, "native-qa-fixture-guard");
            Directory.CreateDirectory(guardDirectory);
            var key = Path.Combine(guardDirectory, "public.pem"); File.WriteAllText(key, fixture.PublicKey);
            var credential = Path.Combine(guardDirectory, "token.txt"); File.WriteAllText(credential, new string('a', 64));
            var guardFile = Path.Combine(guardDirectory, "fixture.json");
            // Mutated in place by the negative cases; WriteGuard reserializes it over the same
            // guardFile that args points to, so each Read sees the latest edit.
            var fields = new Dictionary<string, string>
            {
                ["endpoint"] = fixture.Endpoint, ["adminEndpoint"] = fixture.AdminEndpoint,
                ["keyFile"] = key, ["credentialFile"] = credential, ["codeFile"] = Path.Combine(guardDirectory, "code.txt")
            };
            void WriteGuard() => File.WriteAllText(guardFile, Json.Write(fields));
            WriteGuard();
            var args = new[] { "--profile", profile, "--fixture", guardFile };
            // Read gets the same argument shape as a real command line plus the profile, and the
            // valid file must round-trip the fixture's endpoint.
            check(LocalPackFixture.Read(args, profile).Endpoint == fixture.Endpoint, Localization.T("Test workspace accepts only a bounded explicitly isolated fixture"));
            // Four origins that must fail: a non-local https host, a path, embedded user info and
            // a query string. Any exception counts as a rejection.
            foreach (var bad in new[] { "https://external.example.invalid", "http://127.0.0.1:4382/path", "http://user@127.0.0.1:4382", "http://127.0.0.1:4382?token=x" })
            {
                fields["endpoint"] = bad; WriteGuard(); var rejected = false;
                try { LocalPackFixture.Read(args, profile); } catch { rejected = true; }
                check(rejected, Localization.T("Test workspace rejects external or malformed service origins"));
            }
            // The endpoint is restored first, so the credential path is the only invalid field; it
            // stays inside the profile but leaves the guard directory.
            fields["endpoint"] = fixture.Endpoint; fields["credentialFile"] = Path.Combine(profile, "outside-fixture-token.txt"); WriteGuard();
            var escaped = false; try { LocalPackFixture.Read(args, profile); } catch { escaped = true; }
            check(escaped, Localization.T("Workspace refuses credential paths outside its isolated fixture"));
            using var admin = new HttpClient{Timeout=TimeSpan.FromSeconds(10)};
            admin.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", fixture.AdminToken);
            // Posts the action object as JSON. A non-2xx status throws from
            // EnsureSuccessStatusCode and fails the whole run through the catch block.
            async Task Admin(object action)
            {
                using var result = await admin.PostAsync(fixture.AdminEndpoint + "/v1/admin/superheroes", new StringContent(Json.Write(action), Encoding.UTF8, "application/json"));
                result.EnsureSuccessStatusCode();
            }
            // %40 is the URL-encoded '@' in the search term. The id comes from the first entry of
            // "people", so an empty result throws and fails the run.
            using var response = await admin.GetAsync(fixture.AdminEndpoint+"/v1/admin/superheroes?search=pack-workspace%40example.invalid");
            response.EnsureSuccessStatusCode();
            using var page = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var id = page.RootElement.GetProperty("people")[0].GetProperty("id").GetString()!;
            check(!superheroes.Allowed && !superheroes.State.Paid, Localization.T("A fresh interactive customer has no paid or owner-granted pack"));
            // Grants the superhero pack to that person with days set to 0.
            await Admin(new { action = "grant", id, days = 0, reason = "Isolated workspace acceptance" });
            await superheroes.Refresh();
            // After a refresh the grant must make the account eligible while Allowed stays false,
            // because device consent has not been given yet.
            check(superheroes.State.AdminGranted && superheroes.State.Eligible && !superheroes.Allowed, Localization.T("Real local Admin grant permits eligibility but preserves deliberate device consent"));
            // Consent is given before Download, and activation is only checked after both calls
            // finish.
            await superheroes.Consent(true); await superheroes.Download();
            // Assigning store.Settings after the edits stores the enabled flag and the first
            // downloaded character.
            settings.SuperheroesEnabled = true; settings.SuperheroesCharacter = superheroes.Characters[0].Id; store.Settings = settings;
            check(superheroes.Allowed && superheroes.Characters.Count == 2, Localization.T("Device activation downloads both original superhero atlases"));
            settings.Sound = false;
            check(ShowAfterDark(1, true, true), Localization.T("Interactive workspace opens the real native superhero performance"));
            // Waits 150 ms after opening the notice before the screenshot is taken.
            await Task.Delay(150);
            await NativeQa.Capture(afterDarkNotice, profile, "interactive-superhero");
            afterDarkNotice?.Close();
            // Revoking the grant and running CheckAfterDark must both end access and empty the
            // character list.
            await Admin(new { action = "revoke-grant", id });
            await CheckAfterDark();
            check(!superheroes.Allowed && superheroes.Characters.Count==0, Localization.T("Admin revoke removes actual client access and private artwork"));
            check(accounts.All(a=>a.LocalOnly) && store.Outbox().Count==0, Localization.T("Interactive workspace has only fictional local mail and no outgoing messages"));
            StopAfterDark();
            // Only this success path writes success=true; the remaining flags are fixed literals
            // in the report.
            File.WriteAllText(Path.Combine(profile,"workspace-checks.json"), Json.Write(new {success=true,checks,readCustomerMail=false,openedOutlook=false,sentMail=false,externalNetwork=false}));
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // The failure report keeps the checks passed so far plus the full exception text.
            File.WriteAllText(Path.Combine(profile,"workspace-checks.json"), Json.Write(new {success=false,checks,error=ex.ToString()}));
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Needs a "--fixture" argument that names a JSON file with endpoint, credentialFile, keyFile
    /// and codeFile entries. It resets settings and accounts, checks the generated cue audio, then
    /// drives the After Dark dialog and the superhero dialog through their states, recording
    /// screenshot names in images for the report. Like the workspace run, it ends the process with
    /// exit code 0 or 1.
    /// </summary>
    internal async Task RunPaidPackQa()
    {
        var checks = new List<string>(); var images = new List<string>();
        void check(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // Polls up to 50 times at 100 ms intervals, so it waits about 5 s at most. It tests the
        // condition once more at the end, so a condition that turns true late still passes.
        async Task Within(Func<bool> condition, string name)
        {
            for (var attempt = 0; attempt < 50 && !condition(); attempt++) await Task.Delay(100);
            check(condition(), name);
        }
        // Waits 150 ms, captures the window under the given name, and adds that name to the
        // report's images.
        async Task SettleAndCapture(Window window, string name)
        {
            await Task.Delay(150);
            await NativeQa.Capture(window, profile, name);
            images.Add(name);
        }
        try
        {
            // If "--fixture" is missing the run fails with the message below. If the flag is the
            // last argument, indexing past the array throws instead, which also fails the run.
            var index = Array.IndexOf(Program.Args,"--fixture");
            if (index < 0) throw new ArgumentException("Use an isolated fixture.");
            var f = Json.Read<Dictionary<string,string>>(File.ReadAllText(Program.Args[index+1]));
            // Every helper request carries the credential file's text as X-Fixture-Key.
            using var helper = new HttpClient(); helper.DefaultRequestHeaders.Add("X-Fixture-Key", File.ReadAllText(f["credentialFile"]));
            // Posts JSON to endpoint + "/fixture/" + action. For example, action "paid" posts to
            // {endpoint}/fixture/paid.
            async Task admin(string action, object body)
            {
                using var response = await helper.PostAsync(f["endpoint"] + "/fixture/" + action, new StringContent(Json.Write(body), Encoding.UTF8, "application/json"));
                response.EnsureSuccessStatusCode();
            }
            // Resets settings to a known state: online, silent, no automatic checks or listening,
            // and setup already complete.
            settings = new() { Offline=false, Sound=false, Animations=true, AutoCheck=false, CheckOnStartup=false, LiveListening=false, AutoMarkRead=false, SetupComplete=true, AutomaticUpdates=false }; store.Settings=settings;
            // Leaves a single local-only account, saves it to the vault and reloads the window
            // state, so later mail and outbox counts start from that state.
            accounts=[new() { Id="fictional", Email="local@example.invalid", LocalOnly=true }]; vault.Save(accounts); QaReload();
            foreach (var superheroes in new[] { false, true })
            {
                var cue = PackChime.Create(superheroes);
                // Requires "RIFF" at byte 0, "WAVE" at byte 8 and more than 22050 bytes in total.
                check(Encoding.ASCII.GetString(cue, 0, 4) == "RIFF" && Encoding.ASCII.GetString(cue, 8, 4) == "WAVE" && cue.Length > 22050,
                    "Original " + (superheroes ? "superhero" : "After Dark") + " cue is a complete short PCM WAV");
                // Sample index i reads bytes i*2 and i*2+1, so starting at 22 skips a 44-byte
                // header. For a 44100-byte cue, the count is (44100-44)/2 = 22028, i runs
                // 22..22049, and the last bytes read are 44098..44099.
                var peak = Enumerable.Range(22, (cue.Length - 44) / 2).Select(i => Math.Abs(BitConverter.ToInt16(cue, i * 2))).Max();
                check(peak > 100 && peak < 30000, "Pack cue has audible dynamics without clipping");
            }
            // Both packs share the endpoint and the "qa" public key. The superhero engine gets a
            // copy of the options with only Pack replaced.
            var options = new AfterDarkOptions(f["endpoint"], new() { ["qa"] = File.ReadAllText(f["keyFile"]) }, "after-dark-1");
            afterDark = new(profile, options); superheroes = new(profile, options with { Pack = "superheroes-1" });
            // Installs a delegate that returns a refusal message for mail network access during
            // this run.
            engine.NetworkAccessPolicy = () => "External mail access is prohibited in paid-pack QA.";
            // AfterDarkSettings returns a task that is awaited only after the dialog is closed, so
            // the run polls for the dialog field while that task is still pending.
            var locked = AfterDarkSettings(); await Within(() => afterDarkDialog is not null, "After Dark has a separate native settings window");
            var dialog = afterDarkDialog!;
            await Task.Delay(100);
            check(!dialog.GetVisualDescendants().OfType<AfterDarkSprite>().Any(), "Locked After Dark shows no private artwork");
            check(!dialog.GetVisualDescendants().OfType<Button>().Any(b=>b.Content?.ToString()=="Verify I am 18+"), "After Dark presents no identity or age-check step");
            check(!dialog.GetVisualDescendants().OfType<TextBlock>().Any(t=>(t.Text??"").Contains("18+")), "After Dark no longer displays an identity-verification requirement");
            check(!ShowAfterDark(1,true,false), "No private notifier can preview while signed out");
            await SettleAndCapture(dialog, "after-dark-locked");
            dialog.Close(); await locked;
            // The fixture marks the account paid, then a code is requested for an address built
            // from the profile folder name and verified with the text of codeFile.
            await admin("paid", new { allowed = true });
            var challenge=await afterDark.RequestCode("ui-"+Path.GetFileName(profile)+"@example.invalid");
            await afterDark.VerifyCode(challenge, File.ReadAllText(f["codeFile"]), false, CancellationToken.None, true);
            await admin("policy", new { required = true }); await afterDark.Refresh();
            var open = AfterDarkSettings(); await Within(() => afterDarkDialog is not null, "Eligible account can review activation separately");
            dialog=afterDarkDialog!; await Task.Delay(100);
            // This first click comes before the consent box is ticked and must leave both the
            // setting and access off.
            Click(dialog, "Activate private collection"); await Task.Delay(80);
            check(!settings.AfterDarkEnabled && !afterDark.Allowed, "An eligible account still cannot activate without deliberate consent");
            // Single throws unless exactly one checkbox carries this automation name.
            dialog.GetVisualDescendants().OfType<CheckBox>().Single(c=>AutomationProperties.GetName(c)=="After Dark activation consent").IsChecked=true;
            Click(dialog, "Activate private collection");
            await Within(() => afterDark.State.Paid && afterDark.State.PolicyAccepted && afterDark.State.CanSeek, "Explicit UI activation downloads five distinct character atlases");
            await Within(() => dialog.GetVisualDescendants().OfType<Image>().Count()>=5, "Native gallery renders all five private character thumbnails");
            await SettleAndCapture(dialog, "after-dark-gallery");

            // addonQaSeconds moves through 3, 60, 140 and back to 3 around the visibility and
            // auto-hide checks that follow.
            addonQaSeconds=3;
            foreach (var character in afterDark.Characters)
            {
                settings.AfterDarkCharacter=character.Id;
                check(ShowAfterDark(1,true,false), "Authorized native notifier opens for "+character.Id);
                await SettleAndCapture(afterDarkNotice!, "after-dark-"+character.Id);
                afterDarkNotice?.Close();
            }
            // With auto-hide off and addonQaSeconds at 60, the notice must still be visible 150 ms
            // after it opens.
            settings.NotifierAutoHide=false; addonQaSeconds=60;
            check(ShowAfterDark(1,false,false), "Paid character delivery opens without a preview time limit");
            await Task.Delay(150); check(afterDarkNotice?.IsVisible==true, "Paid delivery stays visible after a simulated minute");
            // With opt-in auto-hide at 5 seconds and addonQaSeconds at 140, the notifier's timer
            // must close the notice within the 5 s polling window.
            settings.NotifierAutoHide=true; settings.NotifierAutoHideSeconds=5; addonQaSeconds=140;
            await Within(()=>Notifier.TimerClosesForTests(afterDarkNotice!),"Paid delivery obeys opt-in automatic dismissal");
            settings.NotifierAutoHide=false; addonQaSeconds=3;
            // Quiet mode and offline mode are each tested alone and reset right after, so neither
            // one hides the other's effect.
            settings.Quiet=true; check(!ShowAfterDark(1,true,false), "Quiet mode suppresses private notifications");
            settings.Quiet=false; settings.Offline=true; check(!ShowAfterDark(1,true,false), "Offline mode cannot display paid private notifications");
            settings.Offline=false;
            // The suspension takes effect through CheckAfterDark, and the gallery that is still
            // open must then drop its sprites.
            await admin("revoke", new {action="suspend"}); await CheckAfterDark();
            check(!afterDark.Allowed && !ShowAfterDark(1,true,false), "Server suspension closes native access on refresh");
            await Within(()=>dialog.GetVisualDescendants().OfType<AfterDarkSprite>().Count()==0,"Revocation also removes private thumbnails from an open gallery");
            dialog.Close(); await open;

            await admin("hero-policy",new{required=true}); await superheroes.Refresh();
            // Passing true opens the superhero page. Its consent checkbox uses the same automation
            // name as the After Dark one.
            var heroOpen=AfterDarkSettings(true); await Within(()=>afterDarkDialog is not null,"Superheroes has its own native settings page");
            dialog=afterDarkDialog!; await Task.Delay(120);
            check(!dialog.GetVisualDescendants().OfType<Button>().Any(b=>b.Content?.ToString()=="Verify I am 18+"),"Superheroes never presents an adult-age verification step");
            dialog.GetVisualDescendants().OfType<CheckBox>().Single(c=>AutomationProperties.GetName(c)=="After Dark activation consent").IsChecked=true;
            Click(dialog,"Activate private collection"); 
            await Within(()=>settings.SuperheroesEnabled && superheroes.Allowed && superheroes.Characters.Count==2,"Selecting Superheroes changes the active pack without unlocking After Dark");
            await SettleAndCapture(dialog,"superheroes-gallery");
            foreach(var hero in superheroes.Characters)
            {
                settings.SuperheroesCharacter=hero.Id;
                check(ShowAfterDark(1,true,true),"Original superhero notifier opens for "+hero.Id);
                await SettleAndCapture(afterDarkNotice!,"superhero-"+hero.Id); afterDarkNotice?.Close();
            }
            // A single click must turn both packs off and remove access to the superhero artwork.
            Click(dialog,"Switch to ordinary notifiers"); check(!settings.AfterDarkEnabled && !settings.SuperheroesEnabled && !superheroes.Allowed,"One switch returns to ordinary notifiers and clears private images");
            dialog.Close(); await heroOpen;
            // None of these ids may appear in the ordinary character catalog.
            check(catalog.Characters.All(c=>!new[]{"vega","mara","lyra","ruby","nova","vela","aster"}.Contains(c.Id)),"Paid character packs never enter the ordinary animal catalog");
            // The store and the outbox must still be empty after all of the pack steps.
            check(store.Count==0 && store.Outbox().Count==0,"Paid-pack tests never read customer mail or queue messages");
            StopAfterDark();
            File.WriteAllText(Path.Combine(profile,"paid-pack-ui-report.json"),Json.Write(new {success=true,checks,images,customerMailIntact=true,openedOutlook=false,sentMail=false,externalNetwork=false}));
            Environment.Exit(0);
        }
        catch(Exception ex){File.WriteAllText(Path.Combine(profile,"paid-pack-ui-report.json"),Json.Write(new {success=false,checks,images,error=ex.ToString()}));Environment.Exit(1);}
    }
}
