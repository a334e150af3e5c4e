-- Stand-in procedure: adds a row; OUTPUT @new_id and @message come from the last row selected.
INSERT INTO items (name, qty) VALUES (@name, @qty);
SELECT last_insert_rowid() AS new_id, 'Added ' || @name AS message;
