/*
 * Runs AiSpamClassifier on small hand-built plain-text messages: the starter model alone, messages
 * with too little evidence, and predictions that take user corrections as training examples. Mail
 * gives every message the same sender and recipient, so only the subject and body differ between
 * cases.
 */
using MimeKit;
using Torterix.Core;

namespace Torterix.Core.Tests;

public class SpamTests
{
    static MimeMessage Mail(string subject, string body)
    {
        var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = body } };
        message.From.Add(MailboxAddress.Parse("sender@example.net"));
        message.To.Add(MailboxAddress.Parse("me@example.org"));
        return message;
    }

    [Fact]
    public void StarterModelTellsSpamFromOrdinaryMail()
    {
        // Threshold(25) sets this classifier's strength; the ordinary mail must also stay below a
        // score of 15.
        var classifier = new AiSpamClassifier(AiSpamStrength.Threshold(25));
        var spam = classifier.Predict(Mail("Claim your free prize",
            "Congratulations winner, you won the lottery jackpot. Click here now to claim your cash prize money. Guaranteed bonus, risk free, send your bank details today."));
        var ham = classifier.Predict(Mail("Project meeting",
            "Hi team, the project meeting is moved to Thursday afternoon. Please bring the quarterly report draft and the budget spreadsheet. Kind regards, John"));
        Assert.True(spam.IsSpam, spam.Summary);
        Assert.False(ham.IsSpam, ham.Summary);
        Assert.True(ham.Score < 15, ham.Summary);
    }

    [Fact]
    public void AHighScoreFromAFewWordsIsNeverEnoughForSpam()
    {
        var classifier = new AiSpamClassifier();
        var tooShort = classifier.Predict(Mail("Prize", "free"));
        // A single body word yields a score of exactly 50.0 and no spam verdict.
        Assert.Equal((false, 50.0), (tooShort.IsSpam, tooShort.Score));
        // Three spammy words push the probability past the threshold, but without enough
        // independent evidence the message stays in the inbox.
        var few = classifier.Predict(Mail("Prize", "free cash"));
        // The score exceeds DefaultThreshold, yet IsSpam stays false.
        Assert.True(few.Score > AiSpamClassifier.DefaultThreshold);
        Assert.False(few.IsSpam);
    }

    [Fact]
    public void ACorrectionTeachesTheModelAndTheNewestCorrectionOfAMessageWins()
    {
        var classifier = new AiSpamClassifier();
        var text = "Marmalade orchestra tickets, saxophone lessons, harpsichord recital and glockenspiel workshop";
        var message = Mail("Marmalade orchestra", text);
        Assert.False(classifier.Predict(message).IsSpam);
        // Training text is the subject, a newline, then the body; one example marked spam flips
        // the verdict for these uncommon words.
        var marked = new List<AiSpamTrainingExample> { new("m1", "Marmalade orchestra\n" + text, true) };
        Assert.True(classifier.Predict(message, marked).IsSpam);
        // The same message later marked Not spam replaces the earlier correction.
        var restored = new List<AiSpamTrainingExample> { new("m1", "Marmalade orchestra\n" + text, true), new("m1", "Marmalade orchestra\n" + text, false) };
        // Both examples share the id m1, and the later one, marked not spam, decides the verdict.
        Assert.False(classifier.Predict(message, restored).IsSpam);
    }
}
