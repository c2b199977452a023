// Stand-in for the Cyvatec Bot daemon: only its part in driving CyvatecSupervisor, as the
// supervisor's header comment describes it. Usage: node cyvatec.mjs SUPERVISOR JOB LOG
//
// It listens on a new control pipe (a Unix-domain socket in the temp folder), starts SUPERVISOR with
// PIPE JOB LOG, a random token in CYVATEC_CONTROL_TOKEN and the provider's stdio on descriptors 3 to
// 5, and answers the hello line. Then it copies its standard input to the pipe byte for byte, ends
// the pipe when its input ends (to the supervisor, the daemon's death), writes each line that the
// supervisor sends to standard output (the hello's token redacted), and exits with its exit code.
import { spawn } from 'node:child_process';
import { randomBytes } from 'node:crypto';
import { rmSync } from 'node:fs';
import { createServer } from 'node:net';
import { tmpdir } from 'node:os';
import { join } from 'node:path';

if (process.argv.length < 5) {
  console.error('usage: cyvatec SUPERVISOR JOB LOG');
  process.exit(2);
}
const [supervisor, job, log] = process.argv.slice(2);
const pipe = join(tmpdir(), `cyvatec-${process.pid}-${randomBytes(4).toString('hex')}.sock`);
const token = randomBytes(32).toString('hex');
let connection = null;

const server = createServer((socket) => {
  server.close();
  connection = socket;
  let pending = '';
  let authenticated = false;
  socket.on('error', () => {});
  socket.on('data', (data) => {
    pending += data.toString('ascii');
    let end;
    while ((end = pending.indexOf('\n')) !== -1) {
      const line = pending.slice(0, end);
      pending = pending.slice(end + 1);
      if (authenticated) {
        process.stdout.write(line + '\n');
        continue;
      }
      const fields = line.split(' ');
      socket.write(fields[0] === 'hello' && fields[1] === token ? 'ok\n' : 'denied\n');
      if (fields.length > 1) fields[1] = '[redacted]';
      process.stdout.write(fields.join(' ') + '\n');
      authenticated = true;
      process.stdin.pipe(socket);
    }
  });
});

server.listen(pipe, () => {
  const child = spawn(supervisor, [pipe, job, log], {
    env: { ...process.env, CYVATEC_CONTROL_TOKEN: token },
    stdio: ['ignore', 'ignore', 'inherit', 'pipe', 1, 2],
  });
  child.stdio[3].end();
  child.on('error', (error) => {
    console.error(`cyvatec: ${error.message}`);
    rmSync(pipe, { force: true });
    process.exit(1);
  });
  child.on('exit', (code) => {
    const done = () => {
      rmSync(pipe, { force: true });
      process.exit(code ?? 1);
    };
    // The supervisor's last lines are still to be read from the pipe.
    if (connection && !connection.closed) connection.on('close', done);
    else done();
  });
});
