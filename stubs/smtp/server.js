// Stand-in of the SMTP server that the feedback mail goes to (smtp.qq.com:587, STARTTLS). It takes
// any login, prints each mail it receives and appends it to mailbox.txt beside this file (or to
// $SMTP_MAILBOX). Its certificate (cert.pem, key.pem) is made by ./setup.
const { SMTPServer } = require('smtp-server');
const fs = require('fs');
const path = require('path');

const mailbox = process.env.SMTP_MAILBOX || path.join(__dirname, 'mailbox.txt');

// Undoes the body's transfer encoding so that the mail prints as it was written.
function readable(raw) {
  const split = raw.indexOf('\r\n\r\n');
  const head = raw.slice(0, split), body = raw.slice(split + 4);
  const encoding = (/^content-transfer-encoding:\s*(\S+)/im.exec(head) || [])[1] || '';
  let text = body;
  if (/base64/i.test(encoding)) text = Buffer.from(body, 'base64').toString('utf8');
  else if (/quoted-printable/i.test(encoding))
    text = Buffer.from(body.replace(/=\r?\n/g, '').replace(/=([0-9A-F]{2})/gi, (m, h) => String.fromCharCode(parseInt(h, 16))), 'latin1').toString('utf8');
  const subject = (/^subject:\s*(.*)$/im.exec(head) || [])[1] || '';
  return 'Subject: ' + subject + '\n' + text.replace(/\r\n/g, '\n');
}

const server = new SMTPServer({
  key: fs.readFileSync(path.join(__dirname, 'key.pem')),
  cert: fs.readFileSync(path.join(__dirname, 'cert.pem')),
  minVersion: 'TLSv1',
  ciphers: 'DEFAULT@SECLEVEL=0',
  authOptional: true,
  onAuth(auth, session, callback) { callback(null, { user: auth.username }); },
  onData(stream, session, callback) {
    const chunks = [];
    stream.on('data', (c) => chunks.push(c));
    stream.on('end', () => {
      const mail = 'From: ' + session.envelope.mailFrom.address + '\nTo: ' +
        session.envelope.rcptTo.map((r) => r.address).join(', ') + '\n' + readable(Buffer.concat(chunks).toString('utf8'));
      console.log('[smtp] mail received\n' + mail);
      fs.appendFileSync(mailbox, mail + '\n----\n');
      callback();
    });
  },
});
server.on('error', (e) => console.error('[smtp] ' + e.message));
server.listen(587, '127.0.0.1', () => console.log('[smtp] listening on 127.0.0.1:587'));
