// The part's example: each piece prints what its listener gets.
RecognitionExample.Run();
SynthesisExample.Run();
CaptionHubExample.Run();
