using Xunit;

// The libraries keep their state in statics (dto.Language, MPData.does, AmazonDataGet.waittime),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
