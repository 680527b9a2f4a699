// Stand-in for the S3 update bucket, for runs and tests on this machine: not the real service.
// Serves the bucket named by S3Network.UPDATE_BUCKET_NAME on 127.0.0.1 with s3rver,
// its objects kept in the folder S3_DATA (default: data/ beside this file).
// On Node 20 start it with NODE_OPTIONS=--openssl-legacy-provider, or a paged listing fails with a 500.
const path = require('path');
const S3rver = require('s3rver');

new S3rver({
  address: '127.0.0.1',
  port: Number(process.env.S3_PORT || 4568),
  directory: process.env.S3_DATA || path.join(__dirname, 'data'),
  silent: true,
  configureBuckets: [{ name: 'belrorix-update' }],
}).run((err, { address, port }) => {
  if (err) throw err;
  console.log(`S3 stand-in on http://${address}:${port}`);
});
